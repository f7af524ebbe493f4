/*
 * Stores translation projects: named groups of content items, where each item carries its own
 * language pair, publish state and optional provider, until the project is completed or deleted.
 */
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ITranslationProjectStore
{
    Task EnsureSchemaAsync(CancellationToken ct = default);

    Task<IReadOnlyList<TranslationProject>> GetAllAsync(CancellationToken ct = default);

    Task<TranslationProject?> GetAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<ProjectItem>> GetItemsAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>
    /// The project and its first items are passed together, and the new project's Guid is returned.
    /// </summary>
    Task<Guid> CreateAsync(TranslationProject project, IReadOnlyList<ProjectItem> items, CancellationToken ct = default);

    Task AddItemsAsync(Guid projectId, IReadOnlyList<ProjectItem> items, CancellationToken ct = default);

    Task RemoveItemAsync(Guid itemId, CancellationToken ct = default);

    Task<int> GetProjectItemCountAsync(Guid projectId, CancellationToken ct = default);

    Task CompleteAsync(Guid projectId, CancellationToken ct = default);

    Task DeleteAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>
    /// Member content ids come back as a set, so a content item with items for several language
    /// pairs appears once.
    /// </summary>
    Task<IReadOnlySet<int>> GetMemberContentIdsAsync(Guid projectId, CancellationToken ct = default);

    Task<IReadOnlyList<ProjectItem>> GetItemsByContentIdsAsync(
        Guid projectId, IReadOnlyList<int> contentIds, CancellationToken ct = default);
}
