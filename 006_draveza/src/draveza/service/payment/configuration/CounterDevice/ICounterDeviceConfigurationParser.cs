/*
 * Fixes the generic configuration parser to the counter device configuration type.
 */
namespace draveza.service.payment.configuration.CounterDevice
{
    public interface ICounterDeviceConfigurationParser : IConfigurationParser<CounterDeviceConfig>
    {
    }
}
