namespace OptiLanguageMaster.Core.Interfaces;

public interface IProviderCatalog
{
    /// <summary>The provider with this id, or null when none is known.</summary>
    ITranslationProvider? GetById(string providerId);
}
