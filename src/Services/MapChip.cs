/*
 * Two immutable records: a labelled, coloured map chip, and a focus target within one map world.
 */
using System.Windows.Media;

namespace AionDropTracker.Services;

internal sealed record MapChip(string Text, string Count, Color Color, ImageSource? Image, bool Done = false, MapGuide? Guide = null);

internal sealed record MapFocus(MapWorld World, string Title, int[] Npcs, (double, double)[] Points, string? Icon = null);
