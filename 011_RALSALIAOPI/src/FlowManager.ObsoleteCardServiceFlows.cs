using System;

using RALSALIA.OPI.Loggers;
using RALSALIA.OPI.Message;
using RALSALIA.OPI.Message.Element;

namespace RALSALIA.OPI
{
    public partial class FlowManager
    {
        #region Obsolete Functions

        #region Object Parameters

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, LanguageCode LanguageCode,
            int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, TextLine PrinterTicketHeader1, TextLine PrinterTicketHeader2,
            TextLine PrinterTicketHeader3, TextLine PrinterTicketHeader4, TextLine PrinterTicketHeader5,
            TextLine PrinterTicketFooter1, TextLine PrinterTicketFooter2, TextLine PrinterTicketFooter3,
            TextLine PrinterTicketFooter4, TextLine PrinterTicketFooter5, Currency Currency, decimal TotalAmount)
        {

            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ((LanguageCode)).ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1.XMLData
                                        , PrinterTicketHeader2.XMLData
                                        , PrinterTicketHeader3.XMLData
                                        , PrinterTicketHeader4.XMLData
                                        , PrinterTicketHeader5.XMLData
                                        , PrinterTicketFooter1.XMLData
                                        , PrinterTicketFooter2.XMLData
                                        , PrinterTicketFooter3.XMLData
                                        , PrinterTicketFooter4.XMLData
                                        , PrinterTicketFooter5.XMLData
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, int ReferenceNumber, LanguageCode LanguageCode,
            int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, TextLine PrinterTicketHeader1, TextLine PrinterTicketHeader2,
            TextLine PrinterTicketHeader3, TextLine PrinterTicketHeader4, TextLine PrinterTicketHeader5,
            TextLine PrinterTicketFooter1, TextLine PrinterTicketFooter2, TextLine PrinterTicketFooter3,
            TextLine PrinterTicketFooter4, TextLine PrinterTicketFooter5, Currency Currency, decimal TotalAmount)
        {

            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ReferenceNumber.ToString()
                                        , ((LanguageCode)).ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1.XMLData
                                        , PrinterTicketHeader2.XMLData
                                        , PrinterTicketHeader3.XMLData
                                        , PrinterTicketHeader4.XMLData
                                        , PrinterTicketHeader5.XMLData
                                        , PrinterTicketFooter1.XMLData
                                        , PrinterTicketFooter2.XMLData
                                        , PrinterTicketFooter3.XMLData
                                        , PrinterTicketFooter4.XMLData
                                        , PrinterTicketFooter5.XMLData
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits 'Semicolon (;) separated'</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, TextLine PrinterTicketHeader1, TextLine PrinterTicketHeader2,
            TextLine PrinterTicketHeader3, TextLine PrinterTicketHeader4, TextLine PrinterTicketHeader5,
            TextLine PrinterTicketFooter1, TextLine PrinterTicketFooter2, TextLine PrinterTicketFooter3,
            TextLine PrinterTicketFooter4, TextLine PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            String[] sCardCircuits = CardCircuits.Split(';');
            // CardCircuits is split before anything is sent, so it must not be null. Calling Split
            // on a null string throws NullReferenceException, and no request starts. Split keeps
            // each piece exactly as typed and does not trim, merge or drop anything. "VISA;MC"
            // gives two entries, but "VISA; MC" gives "VISA" and " MC" with its leading space.
            // "VISA;;MC" and "VISA;" each produce an empty entry. An empty string gives a
            // one-element array holding an empty string, not an empty array. Duplicates such as
            // "VISA;VISA" stay as two separate entries. Enum values are sent by member name, and a
            // number cast to the enum that has no named member is sent as its digits. Every value
            // in this call is a string except the final array, so argument order alone decides
            // which target parameter gets which value, and swapping two of them still compiles.
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1.XMLData
                                        , PrinterTicketHeader2.XMLData
                                        , PrinterTicketHeader3.XMLData
                                        , PrinterTicketHeader4.XMLData
                                        , PrinterTicketHeader5.XMLData
                                        , PrinterTicketFooter1.XMLData
                                        , PrinterTicketFooter2.XMLData
                                        , PrinterTicketFooter3.XMLData
                                        , PrinterTicketFooter4.XMLData
                                        , PrinterTicketFooter5.XMLData
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , sCardCircuits
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits 'Semicolon (;) separated'</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, int ReferenceNumber, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, TextLine PrinterTicketHeader1, TextLine PrinterTicketHeader2,
            TextLine PrinterTicketHeader3, TextLine PrinterTicketHeader4, TextLine PrinterTicketHeader5,
            TextLine PrinterTicketFooter1, TextLine PrinterTicketFooter2, TextLine PrinterTicketFooter3,
            TextLine PrinterTicketFooter4, TextLine PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            String[] sCardCircuits = CardCircuits.Split(';');
            // This overload carries two separate reference numbers: the int ReferenceNumber goes
            // just before LanguageCode, and the long TrxReferenceNumber just after it. This
            // follows the parameter order of the method itself. Both become plain digit strings,
            // with a leading "-" when negative, so passing them in each other's place would
            // compile and go unnoticed. CardCircuits is split on ';' with no trimming, and a null
            // value throws before the call, just as in the overload above. The amount is formatted
            // to two decimals with the current culture's separator, so 19.9 becomes "19.90".
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ReferenceNumber.ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1.XMLData
                                        , PrinterTicketHeader2.XMLData
                                        , PrinterTicketHeader3.XMLData
                                        , PrinterTicketHeader4.XMLData
                                        , PrinterTicketHeader5.XMLData
                                        , PrinterTicketFooter1.XMLData
                                        , PrinterTicketFooter2.XMLData
                                        , PrinterTicketFooter3.XMLData
                                        , PrinterTicketFooter4.XMLData
                                        , PrinterTicketFooter5.XMLData
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , sCardCircuits
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, TextLine PrinterTicketHeader1, TextLine PrinterTicketHeader2,
            TextLine PrinterTicketHeader3, TextLine PrinterTicketHeader4, TextLine PrinterTicketHeader5,
            TextLine PrinterTicketFooter1, TextLine PrinterTicketFooter2, TextLine PrinterTicketFooter3,
            TextLine PrinterTicketFooter4, TextLine PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string[] CardCircuits)
        {

            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1.XMLData
                                        , PrinterTicketHeader2.XMLData
                                        , PrinterTicketHeader3.XMLData
                                        , PrinterTicketHeader4.XMLData
                                        , PrinterTicketHeader5.XMLData
                                        , PrinterTicketFooter1.XMLData
                                        , PrinterTicketFooter2.XMLData
                                        , PrinterTicketFooter3.XMLData
                                        , PrinterTicketFooter4.XMLData
                                        , PrinterTicketFooter5.XMLData
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , CardCircuits
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, int ReferenceNumber, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, TextLine PrinterTicketHeader1, TextLine PrinterTicketHeader2,
            TextLine PrinterTicketHeader3, TextLine PrinterTicketHeader4, TextLine PrinterTicketHeader5,
            TextLine PrinterTicketFooter1, TextLine PrinterTicketFooter2, TextLine PrinterTicketFooter3,
            TextLine PrinterTicketFooter4, TextLine PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string[] CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ReferenceNumber.ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1.XMLData
                                        , PrinterTicketHeader2.XMLData
                                        , PrinterTicketHeader3.XMLData
                                        , PrinterTicketHeader4.XMLData
                                        , PrinterTicketHeader5.XMLData
                                        , PrinterTicketFooter1.XMLData
                                        , PrinterTicketFooter2.XMLData
                                        , PrinterTicketFooter3.XMLData
                                        , PrinterTicketFooter4.XMLData
                                        , PrinterTicketFooter5.XMLData
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , CardCircuits
                                        );
        }
        #endregion

        #region Object Parameters with String Ticket Lines

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, LanguageCode LanguageCode,
            int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, Currency Currency, decimal TotalAmount)
        {

            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ((LanguageCode)).ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1
                                        , PrinterTicketHeader2
                                        , PrinterTicketHeader3
                                        , PrinterTicketHeader4
                                        , PrinterTicketHeader5
                                        , PrinterTicketFooter1
                                        , PrinterTicketFooter2
                                        , PrinterTicketFooter3
                                        , PrinterTicketFooter4
                                        , PrinterTicketFooter5
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, int ReferenceNumber, LanguageCode LanguageCode,
            int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, Currency Currency, decimal TotalAmount)
        {

            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ReferenceNumber.ToString()
                                        , ((LanguageCode)).ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1
                                        , PrinterTicketHeader2
                                        , PrinterTicketHeader3
                                        , PrinterTicketHeader4
                                        , PrinterTicketHeader5
                                        , PrinterTicketFooter1
                                        , PrinterTicketFooter2
                                        , PrinterTicketFooter3
                                        , PrinterTicketFooter4
                                        , PrinterTicketFooter5
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits 'Semicolon (;) separated'</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            String[] sCardCircuits = CardCircuits.Split(';');
            // This split follows the same rules as the object-parameter overloads above. A null
            // CardCircuits throws before any request, an empty string becomes one empty entry, and
            // spaces around a semicolon stay in the entries. Here the header and footer lines are
            // plain strings and are passed on exactly as given. Nothing is read from them, so a
            // null line reaches the shared routine as null instead of failing here. The amount is
            // formatted with "#########0.00", which always gives two decimals and at least one
            // integer digit, with no thousands separators. More than ten integer digits are still
            // printed in full. For example, 1234.5 becomes "1234.50", 0.5 becomes "0.50", 12.3456
            // becomes "12.35" and -5 becomes "-5.00". No format provider is passed, so the decimal
            // separator comes from the current thread culture and may be a comma.
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1
                                        , PrinterTicketHeader2
                                        , PrinterTicketHeader3
                                        , PrinterTicketHeader4
                                        , PrinterTicketHeader5
                                        , PrinterTicketFooter1
                                        , PrinterTicketFooter2
                                        , PrinterTicketFooter3
                                        , PrinterTicketFooter4
                                        , PrinterTicketFooter5
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , sCardCircuits
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The reference number of the request</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits 'Semicolon (;) separated'</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, int ReferenceNumber, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            String[] sCardCircuits = CardCircuits.Split(';');
            // This is the same argument order as the typed overload with both reference numbers:
            // ReferenceNumber before LanguageCode and TrxReferenceNumber after it. The ticket
            // lines are passed on untouched as strings. Splitting CardCircuits comes first, so a
            // null list throws before any request, while an empty list sends one empty entry. The
            // amount uses the same ten-digit two-decimal pattern as every typed overload, so 7
            // becomes "7.00".
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ReferenceNumber.ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1
                                        , PrinterTicketHeader2
                                        , PrinterTicketHeader3
                                        , PrinterTicketHeader4
                                        , PrinterTicketHeader5
                                        , PrinterTicketFooter1
                                        , PrinterTicketFooter2
                                        , PrinterTicketFooter3
                                        , PrinterTicketFooter4
                                        , PrinterTicketFooter5
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , sCardCircuits
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string[] CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1
                                        , PrinterTicketHeader2
                                        , PrinterTicketHeader3
                                        , PrinterTicketHeader4
                                        , PrinterTicketHeader5
                                        , PrinterTicketFooter1
                                        , PrinterTicketFooter2
                                        , PrinterTicketFooter3
                                        , PrinterTicketFooter4
                                        , PrinterTicketFooter5
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , CardCircuits
                                        );
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The reference number of the request</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, CardServiceRequestType RequestType, int ReferenceNumber, LanguageCode LanguageCode,
            long TrxReferenceNumber, int ShiftNumber, int ClerkID, PrinterStatus PrinterStatus, JournalPrinterStatus JournalPrinterStatus,
            EJournalStatus EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, Currency Currency, decimal TotalAmount,
            string[] CardCircuits)
        {
            // Call the StartCardServiceFlow() function
            return StartCardServiceFlow(WorkstationID
                                        , ((RequestType)).ToString()
                                        , ReferenceNumber.ToString()
                                        , ((LanguageCode)).ToString()
                                        , TrxReferenceNumber.ToString()
                                        , ShiftNumber.ToString()
                                        , ClerkID.ToString()
                                        , ((PrinterStatus)).ToString()
                                        , ((JournalPrinterStatus)).ToString()
                                        , ((EJournalStatus)).ToString()
                                        , PrinterTicketHeader1
                                        , PrinterTicketHeader2
                                        , PrinterTicketHeader3
                                        , PrinterTicketHeader4
                                        , PrinterTicketHeader5
                                        , PrinterTicketFooter1
                                        , PrinterTicketFooter2
                                        , PrinterTicketFooter3
                                        , PrinterTicketFooter4
                                        , PrinterTicketFooter5
                                        , ((Currency)).ToString()
                                        , TotalAmount.ToString("#########0.00")
                                        , CardCircuits
                                        );
        }
        #endregion

        #region String Parameters

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, string RequestType, string LanguageCode,
            string ShiftNumber, string ClerkID, string PrinterStatus, string JournalPrinterStatus,
            string EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, string Currency, string TotalAmount)
        {
            // The shared routine takes ReferenceNumber third, TrxReferenceNumber fifth and the
            // card circuit list last. This overload has none of them, so each slot gets null
            // rather than an empty string or an empty array. Every other value is passed exactly
            // as the caller gave it, without parsing, trimming or formatting, so TotalAmount is
            // not forced to two decimals here.
            CardServiceResponse csr = _StartCardServiceFlow(
                                                            WorkstationID
                                                            , RequestType
                                                            , null
                                                            , LanguageCode
                                                            , null
                                                            , ShiftNumber
                                                            , ClerkID
                                                            , PrinterStatus
                                                            , JournalPrinterStatus
                                                            , EJournalStatus
                                                            , PrinterTicketHeader1
                                                            , PrinterTicketHeader2
                                                            , PrinterTicketHeader3
                                                            , PrinterTicketHeader4
                                                            , PrinterTicketHeader5
                                                            , PrinterTicketFooter1
                                                            , PrinterTicketFooter2
                                                            , PrinterTicketFooter3
                                                            , PrinterTicketFooter4
                                                            , PrinterTicketFooter5
                                                            , Currency
                                                            , TotalAmount
                                                            , null
                                                            , false);

            // The response is returned unchanged. There is no try/catch in this method, so any
            // exception from _StartCardServiceFlow reaches the caller as is.
            return csr;
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, string RequestType, string ReferenceNumber, string LanguageCode,
            string ShiftNumber, string ClerkID, string PrinterStatus, string JournalPrinterStatus,
            string EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, string Currency, string TotalAmount)
        {
            // ReferenceNumber fills the third slot, while TrxReferenceNumber and the card circuit
            // list stay null because this overload takes neither. As in the other string
            // overloads, nothing is validated or reformatted before the call.
            CardServiceResponse csr = _StartCardServiceFlow(
                                                            WorkstationID
                                                            , RequestType
                                                            , ReferenceNumber
                                                            , LanguageCode
                                                            , null
                                                            , ShiftNumber
                                                            , ClerkID
                                                            , PrinterStatus
                                                            , JournalPrinterStatus
                                                            , EJournalStatus
                                                            , PrinterTicketHeader1
                                                            , PrinterTicketHeader2
                                                            , PrinterTicketHeader3
                                                            , PrinterTicketHeader4
                                                            , PrinterTicketHeader5
                                                            , PrinterTicketFooter1
                                                            , PrinterTicketFooter2
                                                            , PrinterTicketFooter3
                                                            , PrinterTicketFooter4
                                                            , PrinterTicketFooter5
                                                            , Currency
                                                            , TotalAmount
                                                            , null
                                                            , false);

            // This returns the shared routine's response as is, with no inspection or retry here.
            return csr;
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="TrxReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits 'Semicolon (;) separated'</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, string RequestType, string LanguageCode,
            string TrxReferenceNumber, string ShiftNumber, string ClerkID, string PrinterStatus, string JournalPrinterStatus,
            string EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, string Currency, string TotalAmount,
            string CardCircuits)
        {
            // Call the _StartCardServiceFlow() function
            String[] sCardCircuits = CardCircuits.Split(';');
            // Unlike the typed overloads, TotalAmount arrives here already as a string and is
            // passed on unchanged. The two-decimal "#########0.00" shape is therefore only
            // guaranteed when a caller goes through a decimal overload, and a value such as "12.5"
            // or "12,50" reaches the shared routine exactly as given. The same holds for
            // ShiftNumber, ClerkID and the status and currency strings, which are not parsed or
            // checked here. ReferenceNumber is null because this overload does not take one, while
            // TrxReferenceNumber goes in the fifth position. The split list follows the rules
            // above: no trimming, empty entries kept, and a null CardCircuits throws before the
            // call.
            CardServiceResponse csr = _StartCardServiceFlow(
                                                WorkstationID
                                                , RequestType
                                                , null
                                                , LanguageCode
                                                , TrxReferenceNumber
                                                , ShiftNumber
                                                , ClerkID
                                                , PrinterStatus
                                                , JournalPrinterStatus
                                                , EJournalStatus
                                                , PrinterTicketHeader1
                                                , PrinterTicketHeader2
                                                , PrinterTicketHeader3
                                                , PrinterTicketHeader4
                                                , PrinterTicketHeader5
                                                , PrinterTicketFooter1
                                                , PrinterTicketFooter2
                                                , PrinterTicketFooter3
                                                , PrinterTicketFooter4
                                                , PrinterTicketFooter5
                                                , Currency
                                                , TotalAmount
                                                , sCardCircuits
                                                , false);

            // This returns the response unchanged, and exceptions from the shared routine
            // propagate to the caller.
            return csr;
        }

        /// <summary>
        /// Start the Card Service process to either purchase or refund.
        /// </summary>
        /// <param name="RequestType">Identifies if the request is either for Purchase or Refund</param>
        /// <param name="LanguageCode">The language to be used for all texts during the Card Service process</param>
        /// <param name="ReferenceNumber">The transaction reference number (for future use)</param>
        /// <param name="ShiftNumber">The shift number for accounting purposes</param>
        /// <param name="ClerkID">The clerk ID for accounting purposes</param>
        /// <param name="PrinterStatus">The status of the receipt printer</param>
        /// <param name="JournalPrinterStatus">The status of the journal printer</param>
        /// <param name="EJournalStatus">The status of the electronic journaling device</param>
        /// <param name="PrinterTicketHeader1">Header1 on the printed ticket</param>
        /// <param name="PrinterTicketHeader2">Header2 on the printed ticket</param>
        /// <param name="PrinterTicketHeader3">Header3 on the printed ticket</param>
        /// <param name="PrinterTicketHeader4">Header4 on the printed ticket</param>
        /// <param name="PrinterTicketHeader5">Header5 on the printed ticket</param>
        /// <param name="PrinterTicketFooter1">Footer1 on the printed ticket</param>
        /// <param name="PrinterTicketFooter2">Footer2 on the printed ticket</param>
        /// <param name="PrinterTicketFooter3">Footer3 on the printed ticket</param>
        /// <param name="PrinterTicketFooter4">Footer4 on the printed ticket</param>
        /// <param name="PrinterTicketFooter5">Footer5 on the printed ticket</param>
        /// <param name="Currency">The currency being used for the transaction</param>
        /// <param name="TotalAmount">The amount to deduct (Purchase) / credit (Refund) during the transaction</param>
        /// <param name="CardCircuits">Restricts the allowable card choices to specific Card Circuits 'Semicolon (;) separated'</param>
        /// <returns>The response of the Card Service request to RALSALIA</returns>
        [Obsolete("Use the advance features in StartCardServiceFlow returning CardServiceResponse instead")]
        public CardServiceResponse StartCardServiceFlow(string WorkstationID, string RequestType, string ReferenceNumber, string LanguageCode,
            string TrxReferenceNumber, string ShiftNumber, string ClerkID, string PrinterStatus, string JournalPrinterStatus,
            string EJournalStatus, string PrinterTicketHeader1, string PrinterTicketHeader2,
            string PrinterTicketHeader3, string PrinterTicketHeader4, string PrinterTicketHeader5,
            string PrinterTicketFooter1, string PrinterTicketFooter2, string PrinterTicketFooter3,
            string PrinterTicketFooter4, string PrinterTicketFooter5, string Currency, string TotalAmount,
            string CardCircuits)
        {
            // Call the _StartCardServiceFlow() function
            String[] sCardCircuits = CardCircuits.Split(';');
            // Every value the shared routine accepts is supplied here. ReferenceNumber goes third
            // and TrxReferenceNumber fifth, both as the caller's raw strings. Because all of these
            // are strings, only the position separates them, so the order must match the other
            // calls to _StartCardServiceFlow in this region. The trailing false is the same in
            // every call shown here.
            CardServiceResponse csr = _StartCardServiceFlow(
                                                WorkstationID
                                                , RequestType
                                                , ReferenceNumber
                                                , LanguageCode
                                                , TrxReferenceNumber
                                                , ShiftNumber
                                                , ClerkID
                                                , PrinterStatus
                                                , JournalPrinterStatus
                                                , EJournalStatus
                                                , PrinterTicketHeader1
                                                , PrinterTicketHeader2
                                                , PrinterTicketHeader3
                                                , PrinterTicketHeader4
                                                , PrinterTicketHeader5
                                                , PrinterTicketFooter1
                                                , PrinterTicketFooter2
                                                , PrinterTicketFooter3
                                                , PrinterTicketFooter4
                                                , PrinterTicketFooter5
                                                , Currency
                                                , TotalAmount
                                                , sCardCircuits
                                                , false);

            // The result goes back to the caller untouched, the same as in every overload in this
            // region.
            return csr;
        }
        #endregion

        #endregion
    }
}
