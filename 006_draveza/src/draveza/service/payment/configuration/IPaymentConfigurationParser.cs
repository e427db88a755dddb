/*
 * Fixes the generic configuration parser to the payment configuration data type.
 */
namespace draveza.service.payment.configuration
{
    public interface IPaymentConfigurationParser : IConfigurationParser<PaymentConfigurationData>
    {
    }
}
