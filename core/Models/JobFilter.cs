namespace OptiLanguageMaster.Core.Models;

/// <summary>Filter and page for the job list; null filters match every job.</summary>
public sealed class JobFilter
{
    public string? TargetLanguage { get; init; }
    public string? Status { get; init; }
    public string? Editor { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    public int Offset => (Page - 1) * PageSize;
}
