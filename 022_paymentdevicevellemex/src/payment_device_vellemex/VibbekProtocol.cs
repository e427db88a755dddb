/*
 * Drives a request-and-answer exchange with a payment terminal over a TCP client. Each public
 * operation builds an XML request through XmlMessages and sends it; most operations then block
 * until an answer arrives or a timeout expires. Incoming messages arrive on the client's
 * MessageReceived event and are split into two kinds. Unsolicited notifications become
 * DisplayMessage and Ticket events or an automatic confirmation reply. Answers are handed to the
 * waiting caller through m_receivedMessage, under m_mutex and a signal on m_cond. An accepted
 * Payment advances m_trxSyncNumber, which later Payment and FinalBalance requests carry.
 */
using System;
using System.Linq;
using System.Threading;
using Elvotor.Util;

namespace payment_device_vellemex
{
    /// <summary>
    /// This class implements the Castle Payment Device Protocol which is in XML over a TCP link
    /// </summary>
    internal class VibbekProtocol : IDisposable
    {
        //=================================================================
        // Types
        public enum eErrorCode
        {
            /// <summary>
            /// Ok is 0 and link problems are negative. Failed (0x10, i.e. 16) covers answers that
            /// arrived but were declined, were of an unexpected type or were error notifications,
            /// plus exceptions caught in Payment, Reversal and AdaptAmount.
            /// </summary>
            Ok = 0,
            ClientDisconnected = -1,
            Timeout = -2,
            Failed = 0x10,
        }

        /// <summary>
        /// Selects which Ticket event a receipt text is raised with; TreatPrinterNotification
        /// raises one event per non-empty receipt field.
        /// </summary>
        public enum eTicketType
        {
            CustomerReceipt = 0,
            MerchantReceipt = 1,
        };

        /// <summary>
        /// Raised from TreatDisplayNotification and TreatConfirmationRequest with text taken from
        /// the parsed message. Both calls sit inside a try block, so an exception thrown by a
        /// handler is caught and logged there as a warning.
        /// </summary>
        public delegate void DisplayMessageHandler(string message);
        public event DisplayMessageHandler DisplayMessage;
        /// <summary>
        /// Raised once for a customer receipt and once for a merchant receipt when the printer
        /// notification carries them; null or empty texts raise nothing.
        /// </summary>
        public delegate void TicketHandler(eTicketType ticketType, string ticketText);
        public event TicketHandler Ticket;

        //=================================================================
        // Consts
        private const string ModuleName = "VibbekProtocol";

        /// <summary>
        /// These timeouts are in milliseconds and reach SendAndWait through
        /// TimeSpan.FromMilliseconds, so 180000 waits three minutes for the terminal's payment
        /// answer.
        /// </summary>
        private const UInt32 m_PaymentTimeout = 180000; // 180 secs
        private const UInt32 m_ReversalTimeout = 60000; // 60 secs
        private const UInt32 m_FinalBalanceTimeout = 60000; // 60 secs
        private const UInt32 m_PinpadInformationTimeout = 15000; // 15 secs *** .NET Framework seems to do re-connection programmatically, so can't be very short ***

        //=================================================================
        // Variables
        private CTcpClientComm m_client;
        /// <summary>
        /// Taken by SendAndWait around sending and waiting, and by m_client_MessageReceived around
        /// handing over an answer. m_waitingAnswer and m_receivedMessage are therefore read and
        /// written under it.
        /// </summary>
        private Mutex m_mutex;
        /// <summary>
        /// Signalled by the receive handler once an answer is stored and broadcast by Dispose.
        /// SendAndWait waits on it with a timeout and treats a return of 0 as an answer having
        /// arrived.
        /// </summary>
        private PthreadCond m_cond;
        private bool m_waitingAnswer; // true if the thread is waiting for the answer message
        /// <summary>
        /// Last answer stored by the receive handler; SendAndWait copies it out only when its wait
        /// returns 0.
        /// </summary>
        private string m_receivedMessage; // message received
        private uint m_posId;
        /// <summary>
        /// Starts at 0, so the first transaction request and any final balance request before an
        /// accepted payment omit the trxSyncNumber element. Each accepted Payment adds one; after
        /// two accepted payments, the next request sends 2.
        /// </summary>
        private uint m_trxSyncNumber;

        //=================================================================
        // Methods
        public VibbekProtocol(CTcpClientComm client, UInt32 posId)
        {
            this.m_posId = posId;
            // The mutex and condition are created once here and shared by SendAndWait and the
            // receive handler until Dispose releases them.
            this.m_mutex = new Mutex();
            this.m_cond = new PthreadCond();
            this.m_waitingAnswer = false;
            this.m_client = client;
            // Dispose later disconnects and disposes this client, so once passed in, the client is
            // owned by this object.
            m_client.MessageReceived += new CTcpClientComm.MessageReceivedHandler(this.m_client_MessageReceived);
            m_client.ClientDisconnected += new CTcpClientComm.ClientDisconnectedHandler(this.m_client_ClientDisconnected);
            m_trxSyncNumber = 0; // initialized to 0, incremented after succeeded transactions
        }

        /// <summary>
        /// Denstructor of the object
        /// </summary>
        ~VibbekProtocol()
        {
            // Runs Dispose from the finalizer as well, so an instance that was never disposed
            // explicitly still releases its resources when finalized.
            this.Dispose();
        }

        /// <summary>
        /// Release all resources
        /// </summary>
        public void Dispose()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Dispose()");

            if (this.m_cond != null)
            {
                // Broadcast comes before disposal so that a thread blocked in SendAndWait is woken
                // rather than left waiting for its full timeout.
                this.m_cond.Broadcast();
                this.m_cond.Dispose();
                // Each field is set to null after release, so a second call, such as the finalizer
                // after an explicit Dispose, skips every release step and only logs.
                this.m_cond = null;
            }
            if (this.m_client != null)
            {
                // The connection is closed through Disconnect before the client object itself is
                // disposed.
                this.m_client.Disconnect();
                if (this.m_client != null)
                {
                    this.m_client.Dispose();
                    this.m_client = null;
                }
            }
            if (this.m_mutex != null)
            {
                // The mutex is released last, after the condition and the client that work with it
                // are gone.
                this.m_mutex.Dispose();
                this.m_mutex = null;
            }
        }

        /// <summary>
        /// Emit a Ping request and wait for the response
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode Ping()
        {
            eErrorCode nRetCode;
            string recvMsg;

            string emitMessage = XmlMessages.BuildPingRequest();
            // Waits at most 10 seconds. A send failure or timeout is returned unchanged. This
            // method has no try/catch, so an exception from GetMessageType or
            // ErrorNotification.ParseXML reaches the caller.
            nRetCode = this.SendAndWait(emitMessage, out recvMsg, 10000); // 10 sec
            if (nRetCode == eErrorCode.Ok)
            {
                // checl the returned message type
                XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(recvMsg);
                if (recvMessageType == XmlMessages.eMessageType.pingResponse)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Ping() succeeded");
                }
                else if (recvMessageType == XmlMessages.eMessageType.errorNotification)
                {
                    // The error answer is parsed only to be logged; the caller sees just Failed.
                    ErrorNotification errNotif = ErrorNotification.ParseXML(recvMsg);
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Ping() received error message: " + errNotif.ToString());
                    nRetCode = eErrorCode.Failed;
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Ping() received result message type " + recvMessageType.ToString() + " - failed");
                    nRetCode = eErrorCode.Failed;
                }
            }

            return nRetCode;
        }

        /// <summary>
        /// Emit a PinpadInformationRequest and wait for the response
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode PinpadInformationRequest()
        {
            eErrorCode nRetCode;
            string recvMsg;

            string emitMessage = XmlMessages.BuildPinpadInformationRequest(m_posId);
            // Same flow as Ping, but with the 15-second timeout and pinpadInformationResponse as
            // the expected type; the response body is not parsed.
            nRetCode = this.SendAndWait(emitMessage, out recvMsg, m_PinpadInformationTimeout);
            if (nRetCode == eErrorCode.Ok)
            {
                // checl the returned message type
                XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(recvMsg);
                if (recvMessageType == XmlMessages.eMessageType.pinpadInformationResponse)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PinpadInformationRequest() succeeded");
                }
                else if (recvMessageType == XmlMessages.eMessageType.errorNotification)
                {
                    ErrorNotification errNotif = ErrorNotification.ParseXML(recvMsg);
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "PinpadInformationRequest() received error message: " + errNotif.ToString());
                    nRetCode = eErrorCode.Failed;
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "PinpadInformationRequest() received result message type " + recvMessageType.ToString() + " - failed");
                    nRetCode = eErrorCode.Failed;
                }
            }

            return nRetCode;
        }

        /// <summary>
        /// Emit an AbortCardEntryNotification
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode AbortCardEntry()
        {
            // Sent with SendOnly, so no answer is awaited and only a send failure
            // (ClientDisconnected) can be reported. The value 1 is placed in the abortCode
            // element.
            string emitMessage = XmlMessages.BuildAbortCardEntryNotification(1); // abort by core's decision
            return this.SendOnly(emitMessage);
        }

        /// <summary>
        /// Emit a SiConfigRequest
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode SiConfig()
        {
            string recvMsg;
            string emitMessage = XmlMessages.BuildSiConfigRequest(m_posId);
            // The answer's type and content are not examined, so any message that arrives within
            // 30 seconds, including an errorNotification, gives Ok.
            return this.SendAndWait(emitMessage, out recvMsg, 30000); // 30 seconds
        }

        /// <summary>
        /// Emit a SiInitRequest
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode SiInit()
        {
            string recvMsg;
            string emitMessage = XmlMessages.BuildSiInitRequest(m_posId);
            // As in SiConfig, the answer is discarded and only its arrival within 30 seconds is
            // checked.
            return this.SendAndWait(emitMessage, out recvMsg, 30000); // 30 seconds
        }

        /// <summary>
        /// Emit a FinancialTrxRequest and wait for the response
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode Payment(UInt32 amount, UInt32 currency)
        {
            eErrorCode nRetCode;
            try
            {
                string recvMsg;

                // The current m_trxSyncNumber goes into the request. It changes only when the
                // answer is a financialTrxResponse whose trxResult is true.
                string emitMessage = XmlMessages.BuildTransactionRequest(m_posId, amount, currency, m_trxSyncNumber);
                nRetCode = this.SendAndWait(emitMessage, out recvMsg, m_PaymentTimeout);
                if (nRetCode == eErrorCode.Ok)
                {
                    // check the returned message type
                    XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(recvMsg);
                    if (recvMessageType == XmlMessages.eMessageType.financialTrxResponse)
                    {
                        FinancialTrxResponse trxResponse = FinancialTrxResponse.ParseXML(recvMsg);
                        // A declined transaction leaves the sync number unchanged and returns
                        // Failed, as do an errorNotification and any other message type.
                        if (trxResponse.trxResult)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Payment() transaction accepted. Result=" + trxResponse.ToString());
                            m_trxSyncNumber++;
                        }
                        else
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Payment() transaction declined. Result=" + trxResponse.ToString());
                            nRetCode = eErrorCode.Failed;
                        }
                    }
                    else if (recvMessageType == XmlMessages.eMessageType.errorNotification)
                    {
                        ErrorNotification errNotif = ErrorNotification.ParseXML(recvMsg);
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Payment() received error message: " + errNotif.ToString());
                        nRetCode = eErrorCode.Failed;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Payment() received result message type " + recvMessageType.ToString() + " - failed");
                        nRetCode = eErrorCode.Failed;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from building the request or from parsing the answer with
                // GetMessageType, FinancialTrxResponse.ParseXML or ErrorNotification.ParseXML end
                // up here and become Failed.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Payment() failed with exception " + e.Message);
                nRetCode = eErrorCode.Failed;
            }

            return nRetCode;
        }

        /// <summary>
        /// Emit a ReversalRequest and wait for the response
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode Reversal()
        {
            eErrorCode nRetCode;
            try
            {
                string recvMsg;

                // The reversal request carries only the POS id.
                string emitMessage = XmlMessages.BuildReversalMessage(m_posId);
                nRetCode = this.SendAndWait(emitMessage, out recvMsg, m_ReversalTimeout);
                if (nRetCode == eErrorCode.Ok)
                {
                    // check the returned message type
                    XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(recvMsg);
                    if (recvMessageType == XmlMessages.eMessageType.reversalResponse)
                    {
                        ReversalResponse reversalResponse = ReversalResponse.ParseXML(recvMsg);
                        // Success requires a reversedAmount above 0; a reversalResponse reporting
                        // 0 is logged and returned as Failed.
                        if (reversalResponse.reversedAmount > 0)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Reversal() succeeded, reversed amount=" + reversalResponse.reversedAmount.ToString());
                        }
                        else
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Reversal() failed, reversed amount is 0");
                            nRetCode = eErrorCode.Failed;
                        }
                    }
                    else if (recvMessageType == XmlMessages.eMessageType.errorNotification)
                    {
                        ErrorNotification errNotif = ErrorNotification.ParseXML(recvMsg);
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Reversal() received error message: " + errNotif.ToString());
                        nRetCode = eErrorCode.Failed;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Reversal() received result message type " + recvMessageType.ToString() + " - failed");
                        nRetCode = eErrorCode.Failed;
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Reversal() failed with exception " + e.Message);
                nRetCode = eErrorCode.Failed;
            }

            return nRetCode;
        }

        /// <summary>
        /// Emit an AdaptAmountRequest and wait for the response
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode AdaptAmount(UInt32 amount, UInt32 currency)
        {
            eErrorCode nRetCode;
            try
            {
                string recvMsg;

                string emitMessage = XmlMessages.BuildAdaptAmountMessage(m_posId, amount, currency);
                // Waits 30 seconds; an adaptAmountResponse counts as success without its content
                // being read.
                nRetCode = this.SendAndWait(emitMessage, out recvMsg, 30000); // 30 seconds
                if (nRetCode == eErrorCode.Ok)
                {
                    // check the returned message type
                    XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(recvMsg);
                    if (recvMessageType == XmlMessages.eMessageType.adaptAmountResponse)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "AdaptaAmount() succeeded");
                    }
                    else if (recvMessageType == XmlMessages.eMessageType.errorNotification)
                    {
                        ErrorNotification errNotif = ErrorNotification.ParseXML(recvMsg);
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AdaptAmount() received error message: " + errNotif.ToString());
                        nRetCode = eErrorCode.Failed;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AdaptAmount() received result message type " + recvMessageType.ToString() + " - failed");
                        nRetCode = eErrorCode.Failed;
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AdaptAmount() failed with exception " + e.Message);
                nRetCode = eErrorCode.Failed;
            }

            return nRetCode;
        }

        /// <summary>
        /// Emit a BeFinalBalanceRequest and wait for the response
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode FinalBalance()
        {
            eErrorCode nRetCode;
            string recvMsg;

            // Carries the same sync number the next Payment would send, and omits it while it is
            // still 0. This call never changes the number, whatever the outcome.
            string emitMessage = XmlMessages.BuildFinalBalanceRequest(m_posId, m_trxSyncNumber);
            nRetCode = this.SendAndWait(emitMessage, out recvMsg, m_FinalBalanceTimeout);
            if (nRetCode == eErrorCode.Ok)
            {
                // check the returned message type
                XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(recvMsg);
                if (recvMessageType == XmlMessages.eMessageType.beFinalBalanceResponse)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "FinalBalance() succeeded");
                }
                else if (recvMessageType == XmlMessages.eMessageType.errorNotification)
                {
                    ErrorNotification errNotif = ErrorNotification.ParseXML(recvMsg);
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FinalBalance() received error message: " + errNotif.ToString());
                    nRetCode = eErrorCode.Failed;
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FinalBalance() received result message type " + recvMessageType.ToString() + " - failed");
                    nRetCode = eErrorCode.Failed;
                }
            }

            return nRetCode;
        }

        /// <summary>
        /// Respond to a ConfirmationRequest
        /// </summary>
        /// <returns>Error code</returns>
        public eErrorCode ConfirmationResult(bool result)
        {
            string emitMessage = XmlMessages.BuildConfirmationResponse(result);
            // Called from TreatConfirmationRequest on the receive path. SendOnly takes no lock, so
            // the reply can go out while a Payment is still blocked in SendAndWait waiting for its
            // own answer.
            return SendOnly(emitMessage);
        }

        /// <summary>
        /// Send a message and wait for the response
        /// </summary>
        private eErrorCode SendAndWait(string emitMessage, out string recvMessage, UInt32 timeoutMs)
        {
            eErrorCode nRetCode = eErrorCode.Ok;
            recvMessage = null;

            // A System.Threading.Mutex belongs to the thread that acquired it, so it is taken and
            // released within this one call. It is taken before the send, so an answer that comes
            // back at once is handed over only once this thread waits for it.
            m_mutex.WaitOne();
            // The receive handler reads this flag under the same mutex; while it is false, an
            // arriving answer is logged as lost instead of being stored.
            m_waitingAnswer = true;

            //-- Send the message --
            if (!m_client.Send(emitMessage))
            {
                // A failed Send skips the wait, so the caller gets ClientDisconnected at once
                // rather than after the timeout.
                nRetCode = eErrorCode.ClientDisconnected;
            }

            //=== Create the mutex and wait for the routines ===
            if (nRetCode == eErrorCode.Ok)
            {
                // A return of 0 is taken to mean m_client_MessageReceived has stored an answer;
                // any other return becomes Timeout.
                if (m_cond.Wait(m_mutex, TimeSpan.FromMilliseconds(timeoutMs)) == 0)
                {
                    // message received
                    recvMessage = m_receivedMessage;
                }
                else
                {
                    nRetCode = eErrorCode.Timeout;
                }
            }
            // Released on every path, including send failure and timeout, and before logging, so
            // the receive handler is not held up by log writes.
            m_mutex.ReleaseMutex();

            if (nRetCode == eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendAndWait() succeeded");
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendAndWait() failed with error " + nRetCode.ToString());
            }

            return nRetCode;
        }

        /// <summary>
        /// Send a message without receiving the response
        /// </summary>
        private eErrorCode SendOnly(string emitMessage)
        {
            // Unlike SendAndWait, this method neither takes m_mutex nor touches m_waitingAnswer,
            // so the receive handler can call it without waiting on a pending request.
            eErrorCode nRetCode = eErrorCode.Ok;

            //-- Send the message --
            if (!m_client.Send(emitMessage))
            {
                nRetCode = eErrorCode.ClientDisconnected;
            }

            if (nRetCode == eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendOnly() succeeded");
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendOnly() failed with error " + nRetCode.ToString());
            }

            return nRetCode;
        }

        /// <summary>
        /// Only logs; it does not signal m_cond, so a thread in SendAndWait keeps waiting until an
        /// answer arrives or its timeout expires.
        /// </summary>
        private void m_client_ClientDisconnected()
        {
            // Event received, the child thread received a FIN on the TCP connection
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ClientDisconnected()");
        }

        private void m_client_MessageReceived(string message)
        {
            try
            {
                // GetMessageType throws for text that is not XML or whose root name is not an
                // eMessageType member. The catch below logs such a message and drops it, so the
                // exception does not leave this handler.
                XmlMessages.eMessageType recvMessageType = XmlMessages.GetMessageType(message);
                // Unsolicited messages are handled directly on this thread without taking m_mutex.
                if (IsUnsollicitedMessage(recvMessageType))
                {
                    // unsollicited message
                    TreatUnsollicitedMessage(recvMessageType, message);
                } 
                else
                {
                    // not an unsollicited message, wake up main thread
                    m_mutex.WaitOne();
                    // An answer that arrives when no request is waiting is logged and discarded,
                    // and m_receivedMessage keeps its earlier value.
                    if (m_waitingAnswer)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "MessageReceived() NOTICE notify final answer received");
                        // The message is stored before Signal, and both happen under the mutex, so
                        // the woken SendAndWait reads this message.
                        m_receivedMessage = message;
                        m_cond.Signal();
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "MessageReceived() ERROR no waiter found, final answer lost");
                    }
                    m_mutex.ReleaseMutex();
                }
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "MessageReceived() failed to handle message with exception " + e.Message);
            }
        }

        // treat a message that can't be considered as an answer to a previous  performed request
        private void TreatUnsollicitedMessage(XmlMessages.eMessageType msgType, string xmlMessage)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatUnsollicitedMessage() type " + msgType.ToString());

            // Only three types have handlers. Any other type classed as unsolicited, such as
            // abortCardEntryNotification, reaches the default branch and is logged as unknown.
            switch (msgType)
            {
                case XmlMessages.eMessageType.displayNotification:
                    TreatDisplayNotification(xmlMessage);
                    break;

                case XmlMessages.eMessageType.printerNotification:
                    TreatPrinterNotification(xmlMessage);
                    break;

                case XmlMessages.eMessageType.confirmationRequest:
                    TreatConfirmationRequest(xmlMessage);
                    break;

                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TreatUnsollicitedMessage() ERROR unknown message type " + msgType.ToString());
                    break;
            }
        }

        // treat a DisplayNotification unsollicited message
        private void TreatDisplayNotification(string xmlMessage)
        {
            try
            {
                // Parse failures, such as a missing displayType attribute or a value outside the
                // enum, are caught below and logged as a warning, and no DisplayMessage is raised
                // for that message.
                DisplayNotification displayNotif = XmlMessages.ParseDisplayNotification(xmlMessage);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatDisplayNotification() " + displayNotif.ToString());

                NotifyDisplayMessage(displayNotif.GetMessage());
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatDisplayNotification() failed with err " + e.Message);
            }
        }

        // treat a PrinterNotification unsollicited message
        private void TreatPrinterNotification(string xmlMessage)
        {
            try
            {
                // This is the way te get the tickets from payment core
                PrinterNotification printerNotification = PrinterNotification.ParseXML(xmlMessage);
                // Each receipt text is raised separately; a notification carrying both raises the
                // customer receipt first, then the merchant receipt.
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatPrinterNotification() " + printerNotification.ToString());

                // send notifications to payment core
                if (!String.IsNullOrEmpty(printerNotification.customerReceipt))
                {
                    NotifyTicket(eTicketType.CustomerReceipt, printerNotification.customerReceipt);
                }
                if (!String.IsNullOrEmpty(printerNotification.merchantReceipt))
                {
                    NotifyTicket(eTicketType.MerchantReceipt, printerNotification.merchantReceipt);
                }
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatPrinterNotification() failed with err " + e.Message);
            }
        }

        // treat a ConfirmationRequest unsollicited message
        private void TreatConfirmationRequest(string xmlMessage)
        {
            try
            {
                ConfirmationRequest confRequest = ConfirmationRequest.ParseXML(xmlMessage);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatConfirmationRequest() " + confRequest.ToString());

                // The request text is shown through DisplayMessage first. A reply is then sent at
                // once from this receive thread, without waiting for any user input.
                NotifyDisplayMessage(confRequest.GetMessage());

                // Only a request whose displayLines contain "Double transaction" is confirmed;
                // every other request is answered with false.
                if (confRequest.displayLines.Contains("Double transaction"))
                {
                    // confirm a double-transaction
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatConfirmationRequest() double transaction, confirm");
                    ConfirmationResult(true);
                }
                else
                {
                    // say no to other confirmation requests
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatConfirmationRequest() WARNING, say NO");
                    ConfirmationResult(false);
                }
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatConfirmationRequest() failed with err " + e.Message);
            }
        }

        /// <summary>
        /// Example trace: errorNotification returns false, so it goes to a waiting request.
        /// printerNotification and abortCardEntryNotification contain "Notification" and return
        /// true. confirmationRequest returns true through the third test. pingResponse or
        /// financialTrxResponse fall through to false and are treated as answers. errorNotification
        /// must be tested first because its name also contains "Notification".
        /// </summary>
        private bool IsUnsollicitedMessage(XmlMessages.eMessageType msgType)
        {
            // Only error messages can be answers to requests. 
            // All other messages are not sollicitations.
            if (msgType.ToString() == "errorNotification")
            {
                return false;
            }
            else if (msgType.ToString().Contains("Notification"))
            {
                return true;
            }
            else if ((msgType == XmlMessages.eMessageType.displayNotification) ||
                     (msgType == XmlMessages.eMessageType.printerNotification) ||
                     (msgType == XmlMessages.eMessageType.confirmationRequest))
            {
                return true;
            }
            return false;
        }

        // fires the DisplayMessage event
        private void NotifyDisplayMessage(string message)
        {
            // Nothing is raised when no handler is attached; the same holds for NotifyTicket.
            if (this.DisplayMessage != null)
            {
                this.DisplayMessage(message);
            }
        }

        // fires the Ticket event
        private void NotifyTicket(eTicketType ticketType, string ticketText)
        {
            if (this.Ticket != null)
            {
                this.Ticket(ticketType, ticketText);
            }
        }

    }
}
