/*
 * Loads a JSON file into a typed configuration and writes it back, turning any exception in Open
 * or Save into a logged error and a false result. Save writes to the path Open recorded, so Open,
 * or setting ConfigurationFile, must come first.
 */
using System;
using System.IO;
using System.Text.Json;
using draveza.service.payment.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace draveza.service.payment.configuration
{
    public abstract class ConfigurationParserBase<T> : IConfigurationParser<T>
    {
        private readonly ILogger<ConfigurationParserBase<T>> _logger;
        public T Configuration { get; set; }
        public string ConfigurationFile { get; set; }

        protected ConfigurationParserBase(ILogger<ConfigurationParserBase<T>> logger)
        {
            _logger = logger;
        }

        public virtual bool Open(string configurationFile)
        {
            bool result;
            try
            {
                // Recorded before reading, so the path is kept even when the read or parse fails.
                ConfigurationFile = configurationFile;
                var json = File.ReadAllText(configurationFile);
                Configuration = JsonSerializer.Deserialize<T>(json);
                // A file whose JSON is the literal null deserializes to null and counts as
                // failure.
                result = Configuration != null;
            }
            catch (Exception ex)
            {
                _logger.LogGenericError("Error in Open", ex);
                result = false;
            }

            return result;
        }

        public virtual bool Save()
        {
            var result = true;
            try
            {
                var json = JsonSerializer.Serialize(Configuration);
                File.WriteAllText(ConfigurationFile, json);
            }
            catch (Exception ex)
            {
                _logger.LogGenericError("Error in Save", ex);
                result = false;
            }

            return result;
        }
    }
}
