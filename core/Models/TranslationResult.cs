using System.Diagnostics.CodeAnalysis;

namespace OptiLanguageMaster.Core.Models;

/// <summary>A provider's answer: the translated segments in request order, or an error.</summary>
public sealed class TranslationResult
{
    public string ActualProviderId { get; init; } = "";
    public IReadOnlyList<string> TranslatedSegments { get; init; } = [];
    public TranslationError? Error { get; init; }

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Error is null;

    public static TranslationResult Success(string providerId, IReadOnlyList<string> translatedSegments) =>
        new() { ActualProviderId = providerId, TranslatedSegments = translatedSegments };

    public static TranslationResult Failure(string providerId, string message, bool isTransient) =>
        new() { ActualProviderId = providerId, Error = new TranslationError(message, isTransient) };
}

/// <summary>A transient error lets the next provider in the chain try; a permanent one does not.</summary>
public sealed record TranslationError(string Message, bool IsTransient);
