/*
 * Plain holder for a transaction's result, amount and currency numbers.
 */
namespace payment_device_vellemex
{
    class TransactionReply
    {
        public uint transactionResult;
        public uint amount;
        public uint currency;
    }
}
