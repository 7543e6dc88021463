/*
 * Immutable record bundling the settings, catalogs, names, icons and callbacks that a map page
 * receives.
 */
using System;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// ClearFocus is optional and defaults to null, so it must be null-checked before invoking.
/// </summary>
internal sealed record MapPageHost(AppearanceConfig Config, PetKnowledge Pets, GatheringCatalog Catalog, GatheringSettings Gather, ClientNames Names, Icons Icons, Action Changed, Action OpenResources, Action OverlayChanged, Action? ClearFocus = null);
