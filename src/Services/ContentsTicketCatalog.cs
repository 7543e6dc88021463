/*
 * Reads an embedded JSON table once, when the class is first used, and serves its rows by Id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

internal static class ContentsTicketCatalog
{
    internal sealed record Definition(int Id, string Name, string Ru, string En, string Kind, string Icon);

    /// <summary>
    /// If Load throws here, the type fails to initialize and every later use of the class throws.
    /// </summary>
    private static readonly Dictionary<int, Definition> ById = Load();

    internal static IReadOnlyCollection<Definition> All => ById.Values;
    internal static bool IsKnown(int id) => ById.ContainsKey(id);
    /// <summary>
    /// Yields null for an unknown id rather than throwing.
    /// </summary>
    internal static Definition? Find(int id) => ById.GetValueOrDefault(id);

    private static Dictionary<int, Definition> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AionDropTracker.contents-tickets.json")
            ?? throw new InvalidDataException("ContentsTicket client table fixture missing");
        var rows = JsonSerializer.Deserialize<Definition[]>(stream)
            ?? throw new InvalidDataException("ContentsTicket client table is empty");
        // Requires exactly 73 rows with 73 distinct ids; this also keeps ToDictionary from failing
        // on a duplicate key.
        if (rows.Length != 73 || rows.Select(x => x.Id).Distinct().Count() != 73)
            throw new InvalidDataException($"Expected 73 unique ContentsTicket client IDs, got {rows.Length}");
        return rows.ToDictionary(x => x.Id);
    }
}
