/*
 * One cached translation of a property into a target language, matched by content Guid, source
 * text hash and provider id, as ITranslationMemoryStore looks it up.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationMemoryRecord
{
    public Guid RecordId { get; init; }
    public Guid ContentGuid { get; init; }
    public string PropertyName { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public string SourceTextHash { get; init; } = "";
    public string TranslatedText { get; init; } = "";
    public string ProviderId { get; init; } = "";
    public DateTime CachedAt { get; init; }
}
