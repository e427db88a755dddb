/*
 * Holds settable root, app, configuration, data, static and tools folder paths for the Draveza
 * installation.
 */
namespace draveza.toolkit
{
    public interface IPathProvider
    {
        string Root { get; set; }
        string DravezaApp { get; set; }
        string DravezaConfiguration { get; set; }
        string DravezaData { get; set; }
        string DravezaStatic { get; set; }
        string DravezaTools { get; set; }
    }
}
