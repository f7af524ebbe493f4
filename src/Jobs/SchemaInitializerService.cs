/*
 * Runs at host startup and asks each resolved store to create its schema, in the order job,
 * memory, then project, awaiting each before the next. The stores are optional constructor
 * parameters, so any that are not registered are skipped, and an in-memory memory store makes its
 * step a no-op. Stopping does nothing.
 */
using Microsoft.Extensions.Hosting;
using OptiLanguageMaster.Core.Interfaces;

namespace OptiLanguageMaster.Infrastructure.Jobs;

/// <summary>
/// Hosted service that initializes SQL store schemas on application startup.
/// Registered automatically when a SQL connection string is configured.
/// </summary>
internal sealed class SchemaInitializerService : IHostedService
{
    private readonly ITranslationJobStore? _jobStore;
    private readonly ITranslationMemoryStore? _memoryStore;
    private readonly ITranslationProjectStore? _projectStore;

    public SchemaInitializerService(
        ITranslationJobStore? jobStore = null,
        ITranslationMemoryStore? memoryStore = null,
        ITranslationProjectStore? projectStore = null)
    {
        _jobStore = jobStore;
        _memoryStore = memoryStore;
        _projectStore = projectStore;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // An exception from any EnsureSchemaAsync leaves StartAsync, and the stores after it are
        // not initialized.
        if (_jobStore != null) await _jobStore.EnsureSchemaAsync(ct);
        if (_memoryStore != null) await _memoryStore.EnsureSchemaAsync(ct);
        if (_projectStore != null) await _projectStore.EnsureSchemaAsync(ct);
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
