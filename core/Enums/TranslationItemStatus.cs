namespace OptiLanguageMaster.Core.Enums;

/// <summary>Item status, stored by name in olm_TranslationJobItem.Status.</summary>
public enum TranslationItemStatus
{
    Pending,
    Success,
    Cached,
    Failed
}
