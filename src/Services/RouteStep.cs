/*
 * Holds one route step's Russian and English text, goals and notes, picking by Lang.Language.
 */
namespace AionDropTracker.Services;

public sealed record RouteStep(int Order, string TextRu, string TextEn, string[] GoalsRu, string[] GoalsEn, string[] NotesRu, string[] NotesEn)
{
    /// <summary>
    /// English text falls back to Russian when empty; notes have no such fallback.
    /// </summary>
    public string Text => Lang.Language == "en" && TextEn.Length > 0 ? TextEn : TextRu;

    public string[] Notes => Lang.Language == "en" ? NotesEn : NotesRu;
}
