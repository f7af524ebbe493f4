/*
 * Wires the infrastructure layer into dependency injection and endpoint routing.
 * AddOptiLanguageMasterInfrastructure first registers the provider catalog and in-memory stores.
 * When a non-blank connection string is supplied, it adds SQL-backed job, translation-memory and
 * project stores, Hangfire storage and a Hangfire server, and a hosted service that creates store
 * schemas at startup. The credential and routing-rule stores stay in-memory in both cases.
 * MapOptiLanguageMaster exposes the progress hub, which depends on the SignalR services registered
 * earlier, and it can also map the Hangfire dashboard.
 */
using Hangfire;
using Hangfire.SqlServer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Infrastructure.Catalog;
using OptiLanguageMaster.Infrastructure.Hubs;
using OptiLanguageMaster.Infrastructure.Jobs;
using OptiLanguageMaster.Infrastructure.Storage;

namespace OptiLanguageMaster.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registers Infrastructure services: provider catalog, credential/routing/memory stores,
    /// Hangfire SQL Server job storage, SignalR hub, and the job processor.
    /// When <paramref name="sqlConnectionString"/> is not provided, SQL-backed stores are skipped
    /// and in-memory implementations remain (useful for tests).
    /// </summary>
    public static IServiceCollection AddOptiLanguageMasterInfrastructure(
        this IServiceCollection services,
        string? sqlConnectionString = null,
        int hangfireWorkerCount = 2,
        int translationParallelism = 1)
    {
        // Provider catalog is in-memory (compiled list)
        services.AddSingleton<IProviderCatalog, DefaultProviderCatalog>();

        // SQL-backed stores when connection string is available; in-memory otherwise
        services.AddSingleton<ICredentialStore, InMemoryCredentialStore>();
        services.AddSingleton<IRoutingRuleStore, InMemoryRoutingRuleStore>();
        services.AddSingleton<ITranslationMemoryStore, InMemoryTranslationMemoryStore>();

        // A null, empty or whitespace-only string counts as absent, so no SQL stores, Hangfire
        // server or schema initializer are registered.
        if (!string.IsNullOrWhiteSpace(sqlConnectionString))
        {
            // Job and project stores get no in-memory fallback here, so they are only resolvable
            // in SQL mode.
            services.AddSingleton<ITranslationJobStore>(_ => new SqlTranslationJobStore(sqlConnectionString));
            // This second ITranslationMemoryStore registration comes after the in-memory one, so
            // the container resolves this SQL version when a single instance is requested.
            services.AddSingleton<ITranslationMemoryStore>(_ => new SqlTranslationMemoryStore(sqlConnectionString));
            services.AddSingleton<ITranslationProjectStore>(_ => new SqlTranslationProjectStore(sqlConnectionString));

            // Hangfire creates its own tables when they are missing and allows commands up to five
            // minutes.
            services.AddHangfire(config => config
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseSqlServerStorage(sqlConnectionString, new SqlServerStorageOptions
                {
                    PrepareSchemaIfNecessary = true,
                    CommandTimeout = TimeSpan.FromMinutes(5)
                }));

            // WorkerCount sets how many background jobs this process runs at once.
            services.AddHangfireServer(opts => { opts.WorkerCount = hangfireWorkerCount; });

            // Initialize store schemas at startup
            services.AddHostedService<SchemaInitializerService>();
        }

        // The options instance is built once and shared, with Parallelism taken as passed.
        services.AddSingleton(new TranslationProcessorOptions { Parallelism = translationParallelism });
        services.AddSignalR();
        // Scoped, so each dependency-injection scope gets its own processor instance.
        services.AddScoped<TranslationJobProcessor>();

        return services;
    }

    /// <summary>
    /// Maps the OptiLanguageMaster SignalR hub at /hubs/translation and
    /// optionally the Hangfire dashboard at /hangfire.
    /// </summary>
    public static IEndpointRouteBuilder MapOptiLanguageMaster(
        this IEndpointRouteBuilder endpoints,
        bool mapHangfireDashboard = false)
    {
        endpoints.MapHub<TranslationProgressHub>("/hubs/translation");

        if (mapHangfireDashboard)
        {
            // The dashboard is mapped only when the caller opts in.
            endpoints.MapHangfireDashboard("/hangfire");
        }

        return endpoints;
    }
}
