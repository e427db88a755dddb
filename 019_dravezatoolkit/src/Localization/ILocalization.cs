using System.Collections.Generic;

namespace draveza.toolkit.Localization
{
    /// <summary>
    /// Strings come from an excel file and are looked up by category, id and language.
    /// </summary>
    public interface ILocalization
    {
        /// <summary>
        /// Change the source file for the localization strings.
        /// </summary>
        /// <param name="file">Path to a excel file</param>
        bool ChangeFile(string file);
        
        /// <summary>
        /// Get the localized value of the requested string.
        /// </summary>
        /// <param name="category">Category of the strings</param>
        /// <param name="id">Id of the requested string</param>
        /// <param name="language">Language to get the value</param>
        string Get(string category, string id, string language);
        
        /// <summary>
        /// Get a list of available languages.
        /// </summary>
        /// <param name="category">Category to list available language</param>
        IList<string> GetLanguageList(string category);
    }
}
