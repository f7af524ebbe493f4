/*
 * A translation project's summary: a status text that starts as InProgress, completion time, item
 * count and a list of source and target language pairs.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationProject
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string Status { get; init; } = "InProgress";
    public string? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int ItemCount { get; init; }
    public IReadOnlyList<(string Source, string Target)> LanguagePairs { get; init; } = [];
}
