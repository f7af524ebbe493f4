/*
 * Checks how AddOptiLanguageMasterInfrastructure and MapOptiLanguageMaster wire the library:
 * registrations in in-memory and SQL modes, the mapped hub and dashboard routes, and one full job
 * run whose progress reaches a SignalR client. BuildApp sets up a test-server host like the
 * example host's in-memory mode, so the last test drives the real processor against StubCms and
 * StubTranslationProvider.
 */
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Infrastructure;
using OptiLanguageMaster.Infrastructure.Catalog;
using OptiLanguageMaster.Infrastructure.Jobs;
using OptiLanguageMaster.Infrastructure.Storage;
using OptiLanguageMaster.Stubs;
using Xunit;

namespace OptiLanguageMaster.Tests;

public class HostingTests
{
    [Fact]
    public void InMemoryMode_ResolvesStoresCatalogOptionsAndProcessor()
    {
        // A parallelism of 4 is passed in so it can be checked on TranslationProcessorOptions
        // below.
        var host = new Host([new ScriptedProvider("Deep", batching: false)], parallelism: 4);

        Assert.IsType<InMemoryCredentialStore>(host.Get<ICredentialStore>());
        Assert.IsType<InMemoryRoutingRuleStore>(host.Get<IRoutingRuleStore>());
        Assert.IsType<InMemoryTranslationMemoryStore>(host.Get<ITranslationMemoryStore>());
        // Lookup ignores case: the provider registered as Deep is found as deep, and an unknown id
        // gives null.
        Assert.Equal("Deep", host.Get<IProviderCatalog>().GetById("deep")?.ProviderId);
        Assert.Null(host.Get<IProviderCatalog>().GetById("other"));
        Assert.Equal(4, host.Get<TranslationProcessorOptions>().Parallelism);
        // In-memory mode registers no hosted service at all, so nothing starts in the background.
        Assert.Empty(host.Services.GetServices<IHostedService>());
        using var scope = host.Services.CreateScope();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<TranslationJobProcessor>());
    }

    [Fact]
    public void SqlMode_RegistersSqlStoresHangfireAndSchemaInitializer()
    {
        var services = new ServiceCollection().AddLogging();
        // Only registrations and resolved types are checked; hosted services are inspected as
        // descriptors and never started.
        services.AddOptiLanguageMasterInfrastructure("Server=localhost;Database=olm;Integrated Security=true");
        using var provider = services.BuildServiceProvider();

        Assert.IsType<SqlTranslationJobStore>(provider.GetRequiredService<ITranslationJobStore>());
        Assert.IsType<SqlTranslationMemoryStore>(provider.GetRequiredService<ITranslationMemoryStore>());
        Assert.IsType<SqlTranslationProjectStore>(provider.GetRequiredService<ITranslationProjectStore>());
        Assert.Contains(services, d => d.ServiceType == typeof(JobStorage));
        var hosted = services.Where(d => d.ServiceType == typeof(IHostedService)).Select(d => d.ImplementationType?.Name).ToList();
        Assert.Contains("SchemaInitializerService", hosted);
        // Exactly two hosted services are registered in SQL mode, one of them the schema
        // initializer.
        Assert.Equal(2, hosted.Count);
    }

    /// <summary>
    /// Mirrors the example host's in-memory mode on a TestServer but adds no Hangfire server, so
    /// nothing is processed unless a test calls the processor; the caller's StubCms is registered
    /// as both reader and writer.
    /// </summary>
    private static WebApplication BuildApp(bool dashboard, StubCms cms)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddOptiLanguageMasterInfrastructure();
        builder.Services.AddHangfire(c => c.UseInMemoryStorage());
        builder.Services.AddSingleton<ITranslationJobStore, InMemoryTranslationJobStore>();
        builder.Services.AddSingleton<IContentPropertyReader>(cms);
        builder.Services.AddSingleton<ITranslationWriter>(cms);
        builder.Services.AddSingleton<ITranslationProvider, StubTranslationProvider>();
        var app = builder.Build();
        app.MapOptiLanguageMaster(dashboard);
        return app;
    }

    [Fact]
    public void Map_MapsHub_AndDashboardOnlyWhenAsked()
    {
        // Collects raw route patterns from every endpoint data source of the app, which is built
        // but not started.
        static List<string?> Routes(WebApplication app) => ((IEndpointRouteBuilder)app).DataSources
            .SelectMany(s => s.Endpoints).OfType<RouteEndpoint>().Select(e => e.RoutePattern.RawText).ToList();

        var plain = Routes(BuildApp(false, new StubCms()));
        Assert.Contains("/hubs/translation", plain);
        // Without the flag, no route under /hangfire exists.
        Assert.DoesNotContain(plain, r => r!.StartsWith("/hangfire"));
        Assert.Contains(Routes(BuildApp(true, new StubCms())), r => r!.StartsWith("/hangfire"));
    }

    [Fact]
    public async Task Progress_GoesToTheJobsGroupOnTheHub()
    {
        var cms = new StubCms();
        await using var app = BuildApp(false, cms);
        await app.StartAsync();
        // Enables the stub provider with one credential value.
        await app.Services.GetRequiredService<ICredentialStore>().SaveAsync("stub", true, new Dictionary<string, string> { ["k"] = "v" }, null);
        // A rule with no languages matches any pair, so every job routes to the stub provider.
        await app.Services.GetRequiredService<IRoutingRuleStore>().SaveAllAsync([new TranslationRoutingRule { ProviderId = "stub" }]);
        var contentGuid = cms.Put(1, "en", new Dictionary<string, string> { ["Name"] = "Home" });
        var jobId = Guid.NewGuid();
        // The job is stored directly rather than through the example endpoint, and is never
        // enqueued.
        await app.Services.GetRequiredService<ITranslationJobStore>().CreateJobAsync(
            new TranslationJob { JobId = jobId, SourceLanguage = "en", TargetLanguage = "sv" },
            [new TranslationJobItem { ItemId = Guid.NewGuid(), JobId = jobId, ContentId = 1, ContentGuid = contentGuid }]);

        var server = app.GetTestServer();
        // The SignalR client reaches the in-memory test server through its handler, since no real
        // socket is listening.
        await using var watcher = new HubConnectionBuilder()
            .WithUrl(new Uri(server.BaseAddress, "hubs/translation"), o => o.HttpMessageHandlerFactory = _ => server.CreateHandler())
            .Build();
        var messages = new List<string>();
        var done = new TaskCompletionSource();
        watcher.On<object>("ItemCompleted", _ => messages.Add("ItemCompleted"));
        // JobCompleted ends the wait; its payload is appended so the second message can be checked
        // for the status name.
        watcher.On<object>("JobCompleted", m => { messages.Add("JobCompleted " + m); done.TrySetResult(); });
        await watcher.StartAsync();
        // The client joins the job's group before processing starts, so it is in the group when
        // both messages are sent.
        await watcher.InvokeAsync("JoinJob", jobId);

        using (var scope = app.Services.CreateScope())
        {
            // Runs the processor directly in its own scope with a token that is not cancelled,
            // bypassing Hangfire.
            await scope.ServiceProvider.GetRequiredService<TranslationJobProcessor>().ProcessAsync(jobId, new JobCancellationToken(false));
        }
        // Bounds the wait for the hub message to ten seconds.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("ItemCompleted", messages[0]);
        Assert.Contains("Completed", messages[1]);
        // The stub provider prefixes the target tag, so the en Name Home becomes [sv] Home in the
        // sv version.
        Assert.Equal("[sv] Home", cms.Get(1, "sv")!["Name"]);
        await app.StopAsync();
    }
}
