/*
 * Binds the generic configuration-parser base to PaymentConfigurationData and exposes it as
 * IPaymentConfigurationParser, passing the injected logger to that base.
 */
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using draveza.model.configuration.payment;

namespace draveza.service.payment.configuration;

public class ConfigurationParser : ConfigurationParserBase<PaymentConfigurationData>, IPaymentConfigurationParser
{
    private readonly ILogger<ConfigurationParser> _logger;


    public ConfigurationParser(
        ILogger<ConfigurationParser> logger)
        : base(logger)
    {
        _logger = logger;
    }
}
