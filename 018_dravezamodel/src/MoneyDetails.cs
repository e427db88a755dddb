/*
 * One share of a payment: the means of payment used and the decimal amount.
 */
namespace draveza.model
{
    public class MoneyDetails
    {
        public string MeanOfPayment { get; set; }
        public decimal Amount { get; set; }
    }
}
