namespace RALSALIA.OPI.Message
{
    /// <summary>
    /// ToString gives each code in lowercase, for example "en".
    /// </summary>
    public enum LanguageCode
    {
        en,  // English
        fr,  // French
        de,  // German
        it,  // Italian
        es,  // Espagnol
        nl   // Hollandais
    }
}
