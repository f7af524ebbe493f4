/*
 * A stored translation job: one source and target language for all its items, its status, item
 * counters and the Hangfire id of its run.
 */
using OptiLanguageMaster.Core.Enums;

namespace OptiLanguageMaster.Core.Models;

public sealed record TranslationJob
{
    public Guid JobId { get; init; }
    public string? JobName { get; init; }
    public string? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public string? ProviderSourceLanguage { get; init; }
    public string? ProviderTargetLanguage { get; init; }
    public TranslationJobStatus Status { get; init; }
    public int TotalItems { get; init; }
    /// <summary>
    /// The completed, failed and cached counters each rise by one through the Increment methods of
    /// ITranslationJobStore.
    /// </summary>
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
    public int CachedItems { get; init; }
    public string? HangfireJobId { get; init; }
}
