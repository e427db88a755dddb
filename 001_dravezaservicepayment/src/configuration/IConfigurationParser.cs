/*
 * Contract for loading a typed configuration from a file and saving it back.
 */
namespace draveza.service.payment.configuration
{
    public interface IConfigurationParser<T>
    {
        T Configuration { get; set; }
        string ConfigurationFile { get; set; }
        bool Open(string configurationFile);
        bool Save();
    }
}
