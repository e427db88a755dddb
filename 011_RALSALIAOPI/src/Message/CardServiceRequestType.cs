/*
 * Names the kinds of card service request, from CardPayment through CardDetection.
 */
namespace RALSALIA.OPI.Message
{
    public enum CardServiceRequestType
    {
        CardPayment,
        CashAdvance,
        CardReservation,
        PaymentRefund,
        PaymentReversal,
        CardValidation,
        TicketReprint,
        AbortRequest,
        RepeatLastMessage,
        CardDetection
    }
}
