namespace OptiLanguageMaster.Core.Models;

/// <summary>One translatable property value of a content item.</summary>
public sealed class ContentProperty
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public SegmentContentType ContentType { get; init; }
}
