namespace OptiLanguageMaster.Infrastructure.Jobs;

public sealed class TranslationProcessorOptions
{
    /// <summary>How many items are prepared at once; 1 or less prepares them one by one.</summary>
    public int Parallelism { get; init; } = 1;
}
