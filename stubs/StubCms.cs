/*
 * Stand-in for the CMS that loads this library: content items kept in memory by content id, each
 * with its Guid and its property values per language ("Name" and "URLSegment" among them). It
 * reads the translatable properties of a language version and writes translated values into the
 * target language version. Publishing is not modelled.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Stubs;

public sealed class StubCms : IContentPropertyReader, ITranslationWriter
{
    public const string NameProperty = "Name";
    public const string SlugProperty = "URLSegment";

    private readonly Dictionary<int, (Guid Guid, Dictionary<string, Dictionary<string, string>> Languages)> _content = new();
    private readonly object _lock = new();

    /// <summary>Sets property values of one language version, creating the content item when new.</summary>
    public Guid Put(int contentId, string language, IReadOnlyDictionary<string, string> values)
    {
        lock (_lock)
        {
            if (!_content.TryGetValue(contentId, out var item))
            {
                item = (Guid.NewGuid(), new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase));
                _content[contentId] = item;
            }

            if (!item.Languages.TryGetValue(language, out var version))
            {
                version = new Dictionary<string, string>();
                item.Languages[language] = version;
            }

            foreach (var (name, value) in values)
            {
                version[name] = value;
            }

            return item.Guid;
        }
    }

    public Guid? GetGuid(int contentId)
    {
        lock (_lock) { return _content.TryGetValue(contentId, out var item) ? item.Guid : null; }
    }

    public IReadOnlyDictionary<string, string>? Get(int contentId, string language)
    {
        lock (_lock)
        {
            return _content.TryGetValue(contentId, out var item) && item.Languages.TryGetValue(language, out var version)
                ? new Dictionary<string, string>(version)
                : null;
        }
    }

    public Task<IReadOnlyList<ContentProperty>> GetTranslatablePropertiesAsync(
        int contentId, string sourceLanguage, bool translateName, bool translateSlug, CancellationToken ct = default)
    {
        var values = Get(contentId, sourceLanguage) ?? new Dictionary<string, string>();
        IReadOnlyList<ContentProperty> properties = values
            .Where(v => (translateName || v.Key != NameProperty) && (translateSlug || v.Key != SlugProperty))
            .Select(v => new ContentProperty
            {
                Name = v.Key,
                Value = v.Value,
                ContentType = v.Value.TrimStart().StartsWith('<') ? SegmentContentType.Html : SegmentContentType.PlainText
            })
            .ToList();
        return Task.FromResult(properties);
    }

    public Task WriteTranslationAsync(
        int contentId, string targetLanguage, IReadOnlyDictionary<string, string> values, string publishState,
        CancellationToken ct = default, string? createdBy = null)
    {
        if (GetGuid(contentId) is null)
        {
            throw new InvalidOperationException($"Content {contentId} does not exist.");
        }

        Put(contentId, targetLanguage, values);
        return Task.CompletedTask;
    }
}
