/*
 * Stand-in for an external machine-translation service, which cannot be reached here. It answers
 * every request with a pseudo-translation: each segment prefixed with the target language tag, one
 * result per segment in request order.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Stubs;

public sealed class StubTranslationProvider : ITranslationProvider
{
    public string ProviderId => "stub";

    public bool SupportsBatching => true;

    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct) =>
        Task.FromResult(TranslationResult.Success(
            ProviderId, request.Segments.Select(s => $"[{request.TargetLanguage}] {s.Content}").ToList()));
}
