/*
 * One content item queued in a translation project for one language pair, with its publish state,
 * name and slug switches and an optional provider choice.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class ProjectItem
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public int ContentId { get; init; }
    public Guid ContentGuid { get; init; }
    public string? ContentName { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    /// <summary>
    /// By default, new items are drafts and translate the name but not the slug.
    /// </summary>
    public string PublishState { get; init; } = "Draft";
    public bool TranslateName { get; init; } = true;
    public bool TranslateSlug { get; init; }
    public string? ProviderId { get; init; }
    public string? ProviderTargetLanguage { get; init; }
    public DateTime AddedAt { get; init; }
}
