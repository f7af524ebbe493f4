/*
 * Example host: does the part of the CMS web application that loads this library. It registers
 * the infrastructure, the CMS and provider stand-ins from stubs/, and without a connection string
 * the in-memory job store and Hangfire in-memory storage in place of SQL Server. The endpoints are
 * those a host's admin screens would call to run a translation job.
 */
using System.Text.Json.Serialization;
using Hangfire;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Infrastructure;
using OptiLanguageMaster.Infrastructure.Jobs;
using OptiLanguageMaster.Infrastructure.Storage;
using OptiLanguageMaster.Stubs;

var builder = WebApplication.CreateBuilder(args);
// Whether this connection string is set decides the mode below: SQL Server storage, or jobs and
// Hangfire kept in memory.
var connectionString = builder.Configuration.GetConnectionString("OptiLanguageMaster");

// Registered in both modes; without a connection string the host adds the job store and Hangfire
// itself, as the test host in HostingTests does too.
builder.Services.AddOptiLanguageMasterInfrastructure(connectionString);
if (!string.IsNullOrWhiteSpace(connectionString))
{
    // Data Protection keys are then read from and written to the same database through this XML
    // repository.
    builder.Services.Configure<KeyManagementOptions>(o => o.XmlRepository = new SqlDataProtectionKeyRepository(connectionString));
}
else
{
    // Jobs then live only in process memory and disappear when the process stops.
    builder.Services.AddSingleton<ITranslationJobStore, InMemoryTranslationJobStore>();
    builder.Services.AddHangfire(config => config.UseInMemoryStorage());
    // This server runs the enqueued TranslationJobProcessor work inside this process.
    builder.Services.AddHangfireServer();
}

// One StubCms instance serves as both reader and writer, so text written to a target language can
// be read back through the content endpoints.
builder.Services.AddSingleton<StubCms>();
builder.Services.AddSingleton<IContentPropertyReader>(sp => sp.GetRequiredService<StubCms>());
builder.Services.AddSingleton<ITranslationWriter>(sp => sp.GetRequiredService<StubCms>());
builder.Services.AddSingleton<ITranslationProvider, StubTranslationProvider>();
// Enums such as job and item statuses appear as names in JSON rather than numbers.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

var app = builder.Build();
// Maps the progress hub at /hubs/translation and, with this flag, the Hangfire dashboard under
// /hangfire, as HostingTests checks.
app.MapOptiLanguageMaster(mapHangfireDashboard: true);

// Creates or updates one language version; the returned Guid is what job items need as
// ContentGuid.
app.MapPut("/api/content/{contentId:int}/{language}", (int contentId, string language, Dictionary<string, string> values, StubCms cms) =>
    Results.Ok(new { ContentGuid = cms.Put(contentId, language, values) }));

app.MapGet("/api/content/{contentId:int}/{language}", (int contentId, string language, StubCms cms) =>
    cms.Get(contentId, language) is { } values ? Results.Ok(values) : Results.NotFound());

app.MapPut("/api/credentials/{providerId}", async (string providerId, CredentialInput input, ICredentialStore store) =>
{
    // Saved without a validation time, and the optional validation arguments are left unset.
    await store.SaveAsync(providerId, input.IsEnabled, input.Values, null);
    return Results.NoContent();
});

app.MapPut("/api/routing-rules", async (List<TranslationRoutingRule> rules, IRoutingRuleStore store) =>
{
    await store.SaveAllAsync(rules);
    return Results.NoContent();
});

app.MapPost("/api/jobs", async (JobInput input, StubCms cms, ITranslationJobStore store, IBackgroundJobClient jobs) =>
{
    // The job id is chosen here so each item can carry it before the job is stored.
    var jobId = Guid.NewGuid();
    var items = new List<TranslationJobItem>();
    foreach (var contentId in input.ContentIds)
    {
        // A single unknown content id rejects the whole request before anything is stored.
        if (cms.GetGuid(contentId) is not { } contentGuid)
        {
            return Results.BadRequest($"Content {contentId} does not exist.");
        }

        // The item name is the source version's Name value, or null when that version or property
        // is missing.
        var name = cms.Get(contentId, input.SourceLanguage)?.GetValueOrDefault(StubCms.NameProperty);
        // PublishState, TranslateName and TranslateSlug keep their defaults: Draft, translate the
        // name, keep the slug.
        items.Add(new TranslationJobItem { ItemId = Guid.NewGuid(), JobId = jobId, ContentId = contentId, ContentGuid = contentGuid, ItemName = name });
    }

    await store.CreateJobAsync(new TranslationJob
    {
        JobId = jobId,
        JobName = input.JobName,
        CreatedBy = input.CreatedBy,
        SourceLanguage = input.SourceLanguage,
        TargetLanguage = input.TargetLanguage
    }, items);
    // When Hangfire runs the job it replaces JobCancellationToken.Null with a real token; the id
    // is stored after enqueueing, so processing can start before it is saved.
    var hangfireJobId = jobs.Enqueue<TranslationJobProcessor>(p => p.ProcessAsync(jobId, JobCancellationToken.Null));
    await store.SetHangfireJobIdAsync(jobId, hangfireJobId);
    return Results.Ok(new { JobId = jobId, HangfireJobId = hangfireJobId });
});

// Returns the job together with its items, or 404 for an unknown id.
app.MapGet("/api/jobs/{jobId:guid}", async (Guid jobId, ITranslationJobStore store) =>
    await store.GetJobAsync(jobId) is { } job
        ? Results.Ok(new { Job = job, Items = await store.GetJobItemsAsync(jobId) })
        : Results.NotFound());

app.Run();

internal sealed record CredentialInput(bool IsEnabled, Dictionary<string, string> Values);

internal sealed record JobInput(string? JobName, string? CreatedBy, string SourceLanguage, string TargetLanguage, List<int> ContentIds);
