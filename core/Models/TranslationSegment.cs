/*
 * One piece of text to translate, marked as plain text or HTML.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationSegment
{
    public string Content { get; init; } = "";
    public SegmentContentType ContentType { get; init; }
}
