/*
 * Immutable records for a pet family: id, Ru and En labels, a pet count, and per-level raw JSON
 * stat rows with Ru and En text.
 */
using AionDropTracker.Services.Packets;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AionDropTracker.Services;

internal sealed record PetStatLevel(int Level, JsonElement[][] Raw, string[] Ru, string[] En);
internal sealed record PetFamilyValue(string Id, string Ru, string En, int Pets, PetStatLevel[] Levels);
