/*
 * One payment type and its amount; an entry in TypedCounters.
 */
using draveza.service.payment.device;

namespace Services.Counters
{
    public class TypedCounter
    {
        public PaymentType Type { get; set; }
        
        public decimal Amount { get; set; }
    }
}
