using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

/// <summary>Supplied by the CMS: the translatable property values of one content item.</summary>
public interface IContentPropertyReader
{
    Task<IReadOnlyList<ContentProperty>> GetTranslatablePropertiesAsync(
        int contentId, string sourceLanguage, bool translateName, bool translateSlug, CancellationToken ct = default);
}
