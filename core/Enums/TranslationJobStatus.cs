namespace OptiLanguageMaster.Core.Enums;

/// <summary>Job status, stored by name in olm_TranslationJob.Status.</summary>
public enum TranslationJobStatus
{
    Pending,
    Running,
    Completed,
    CompletedWithErrors,
    Cancelled
}
