/*
 * One content item inside a job and its outcome: status, the provider actually used and any error
 * text, next to the provider assigned.
 */
using OptiLanguageMaster.Core.Enums;

namespace OptiLanguageMaster.Core.Models;

public sealed record TranslationJobItem
{
    public Guid ItemId { get; init; }
    public Guid JobId { get; init; }
    public int ContentId { get; init; }
    public Guid ContentGuid { get; init; }
    public string? ItemName { get; init; }
    public string PublishState { get; init; } = "Draft";
    public string? AssignedProviderId { get; init; }
    public string? ActualProviderId { get; init; }
    public TranslationItemStatus Status { get; init; }
    public string? ErrorDetail { get; init; }
    /// <summary>
    /// As in ProjectItem, the name is translated by default and the slug is not.
    /// </summary>
    public bool TranslateName { get; init; } = true;
    public bool TranslateSlug { get; init; }
}
