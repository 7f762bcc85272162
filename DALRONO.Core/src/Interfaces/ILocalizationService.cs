/*
 * Declares key-based string lookup for the current language, either with format arguments through
 * Get or directly through the indexer.
 */
namespace DALRONO.Core.Interfaces
{
    public interface ILocalizationService
    {
        string CurrentLanguage { get; set; }

        string Get(string key, params object[] args);

        string this[string key] { get; }

        IReadOnlyDictionary<string, string> GetAllStrings();

        void SetLanguage(string langCode);
    }
}
