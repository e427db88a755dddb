/*
 * Lists the coin and bill values, as decimals, that payment accepts.
 */
using System.Collections.Generic;

namespace draveza.toolkit.configuration
{
    public interface IPaymentConfiguration
    {
        List<decimal> GetCoinAcceptedList();
        List<decimal> GetBillAcceptedList();
    }
}
