using System.Collections.Generic;
using System.Threading.Tasks;
using draveza.service.payment.device;

namespace Services.Counters
{
    public enum CounterType
    {
        Numerical,
        Script,
        SuperIo
    }

    /// <summary>
    /// A counter that follows the payment service's sessions.
    /// </summary>
    public interface ICounterDevice
    {
        CounterType CounterType { get; }
        bool CounterDisabled { get; }
        Task<bool> InitializeAsync();
        Task<bool> IsAvailable();
    }

    /// <summary>
    /// A counter that keeps its totals per payment type and can be read and set.
    /// </summary>
    public interface IPersistentCounter : ICounterDevice
    {
        Task<decimal> GetCounterAmountAsync(PaymentType paymentType);
        Task<decimal> GetCounterTotalAmountAsync();
        Task<bool> SetCounterAmountAsync(PaymentType paymentType, decimal amount);
    }

    public interface ICounterFactory
    {
        Task<IList<ICounterDevice>> CreateCounterAsync();
    }
}
