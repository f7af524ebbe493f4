/*
 * Tells a provider whether a segment's text is plain text or HTML markup.
 */
namespace OptiLanguageMaster.Core.Models;

public enum SegmentContentType
{
    PlainText,
    Html
}
