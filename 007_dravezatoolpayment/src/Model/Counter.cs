/*
 * Holds one payment type with its counter amount, as CountersBase shows it.
 */
using draveza.model.Payment;

namespace draveza.tool.payment.Model
{
    public class Counter
    {
        public EPaymentType Type { get; set; }
        public decimal Amount { get; set; }
    }
}
