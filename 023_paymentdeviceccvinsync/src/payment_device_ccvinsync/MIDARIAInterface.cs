/*
 * Drives a payment terminal through the RALSALIA.OPI FlowManager for the point of sale. Each
 * terminal service (payment, activation, deactivation, balance, TMS, reprint, repeat) becomes a
 * blocking call that returns a MIDARIAItfErrorCode mapped from the reply's OverallResult string.
 * The terminal calls back through five FlowManager events: printer and journal output is turned
 * from XML into 30-column text and raised through Ticket, e-journal XML goes to EJournalMIDARIA,
 * and a delivery-box request sets WaitingForConfirmation, raises DeliveryBox and polls until
 * ConfirmPayment answers. currentState links StartTransaction, the delivery-box handler and
 * ConfirmPayment, with writes serialised by mutexState, while mutexFct lets one terminal flow run
 * at a time. A payment is started with StartTransaction and must be confirmed or refused through
 * ConfirmPayment within about ten seconds of the DeliveryBox event, either from the subscriber or
 * from another thread.
 */
using System;
using System.Threading;
using System.Xml;
using Elvotor.Util;
using RALSALIA.OPI;
using RALSALIA.OPI.Message;

namespace payment_device_ccvinsync
{
    internal class MIDARIAInterface
    {
        /// <summary>
        /// Sent as the workstation identifier in every flow request, so all flows of one instance
        /// carry the same value.
        /// </summary>
        private const string m_WorkstationId = "POS";
        private const string ModuleName = "MIDARIAInterface";
        /// <summary>
        /// Every public operation checks this for null and returns Unknown before using it.
        /// </summary>
        private FlowManager midariaOPI;
        private string m_TerminalIpAddress;
        private int m_TerminalPort;
        /// <summary>
        /// Printer state reported to the terminal when a payment starts: true sends Available,
        /// false sends PaperEnpty. Only StartTransaction reads it; the other flows always report
        /// Available.
        /// </summary>
        public bool m_ImpStatus = true;
        /// <summary>
        /// Payment language as text, read by ToLanguage at each StartTransaction; anything other
        /// than it, es, en, fr, de or nl falls back to French. The other flows always send French.
        /// </summary>
        public string m_Language = LanguageCode.fr.ToString();
        /// <summary>
        /// Shared by the thread running a flow, the FlowManager event handlers and ConfirmPayment.
        /// Reads take no lock and rely on volatile to see the latest write; writes go through
        /// SetCurrentState.
        /// </summary>
        private volatile MIDARIAState currentState;
        /// <summary>
        /// mutexFct keeps at most one terminal flow running at a time across threads; mutexState
        /// serialises state writes. A System.Threading.Mutex must be released by the thread that
        /// acquired it.
        /// </summary>
        private Mutex mutexFct, mutexState;
        /// <summary>
        /// Amount of the running payment in hundredths of the currency unit; 1250 is sent to the
        /// terminal as 12.50.
        /// </summary>
        private int m_MontantPaiement;
        /// <summary>
        /// Amount given by ConfirmPayment, also in hundredths, and reported to the terminal by the
        /// delivery-box handler after dividing by 100.
        /// </summary>
        private long m_MontantDistribue;
        /// <summary>
        /// Result of the last StartTransaction, reset to Unknown when it starts and returned by
        /// GetPaymentErrCode.
        /// </summary>
        private MIDARIAItfErrorCode m_PaiementErrCode;

        //Constructeur
        public MIDARIAInterface(string adresseIpTerminal, int port0A, int port1a, int port0b, int port1b, string logFileName, int logLevel)
        {
            mutexFct = new Mutex();
            mutexState = new Mutex();

            m_TerminalIpAddress = adresseIpTerminal;
            // Only port0A is kept in a field; all four ports go to the FlowManager together with
            // the log file and level.
            m_TerminalPort = port0A;

            midariaOPI = new FlowManager(adresseIpTerminal, 
                port0A, port1a, port0b, port1b,
                60,
                1,
                logFileName, logLevel,
                10,
                "99999");

            // Each terminal device request is routed to one of these handlers, and the values the
            // handler sets on FlowManagerEventArgs (Success, Busy, DeliveredAmount or a boolean
            // answer) form the answer.
            midariaOPI.CashierDisplay += new FlowManagerEventHandler(midariaOPI_CashierDisplay);
            midariaOPI.JournalPrinter += new FlowManagerEventHandler(midariaOPI_JournalPrinter);
            midariaOPI.Printer += new FlowManagerEventHandler(midariaOPI_Printer);
            midariaOPI.EJournal += new FlowManagerEventHandler(midariaOPI_EJournal);
            midariaOPI.DeliveryBox += new FlowManagerEventHandler(midariaOPI_DeliveryBox);
            // Apart from calls to the public SetCurrentState, only StartTransaction moves the
            // interface out of Idle, and it sets Idle again before returning.
            currentState = MIDARIAState.Idle;
        }

        //Destructeur
        ~MIDARIAInterface()
        {
            mutexState.Dispose();
            mutexFct.Dispose();
            mutexState = null;
            mutexFct = null;
            if (midariaOPI != null) {
                midariaOPI = null;
            }
        }

        //Permet de récupérer l'état del'interface
        public MIDARIAState GetCurrentState()
        {
            // Reads without mutexState; the volatile field gives the latest written value, which
            // another thread may change right after the call.
            return currentState;
        }

        //Permet de modifier l'état de l'interface
        public void SetCurrentState(MIDARIAState newState)
        {
            // Takes mutexState so that writes from the flow thread, the event handlers and
            // ConfirmPayment do not interleave.
            mutexState.WaitOne();
            currentState = newState;
            mutexState.ReleaseMutex();
        }

        //Permet de récupérer le code erreur de la derniere transaction
        public MIDARIAItfErrorCode GetPaymentErrCode()
        {
            // Keeps the last StartTransaction result after the state has returned to Idle; it
            // reads Unknown while a payment is running.
            return m_PaiementErrCode;
        }

        //Pour confirmer un encaissement
        public void ConfirmPayment(long Montant)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ConfirmPayment montant=" + Montant);
            // Only accepted while the delivery-box handler is waiting. At any other time the call
            // is logged and ignored, and m_MontantDistribue keeps its old value. It takes no
            // mutexFct, so it can run while StartTransaction holds that mutex.
            if (currentState != MIDARIAState.WaitingForConfirmation)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ConfirmPayment() ERROR State != WaitingForConfirmation (" + currentState +")");
            }
            else
            {
                m_MontantDistribue = Montant;

                // A positive amount confirms delivery, zero or negative cancels it; the waiting
                // handler sees the new state on its next 100 ms poll. For example, 1250 confirms
                // and is reported as 12.50.
                if (Montant > 0)
                    SetCurrentState(MIDARIAState.PaymentConfirmed);
                else
                    SetCurrentState(MIDARIAState.PaymentCancelled);
            }
        }

        //Ping du TPE
        public MIDARIAItfErrorCode PingTerminal(int TimeoutMs)
		{
            // Takes no mutexFct, so it can run during another flow. A terminal that gives no
            // answer within TimeoutMs yields FlowTimedOut; Unknown comes only from a missing flow
            // manager.
            if (midariaOPI == null)
                return MIDARIAItfErrorCode.Unknown;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PingTerminal() NOTICE start");
            bool pingOk = midariaOPI.PingTerminal(TimeoutMs);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PingTerminal() NOTICE done, status=" + pingOk);

            if (pingOk)
                return MIDARIAItfErrorCode.None;
            else
                return MIDARIAItfErrorCode.FlowTimedOut;
		}

        //Permet de lancer la fonction d'état de l'interface (obsolete)
        [Obsolete]
        public MIDARIAItfErrorCode GetStatus()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "GetStatus() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetStatus() before GetStatusFlow");
            ServiceResponse reponseMIDARIA = midariaOPI.StartGetStatusFlow(m_WorkstationId, LanguageCode.fr, PrinterStatus.Available);
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "GetStatus() ERROR reply is NULL");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetStatus() NOTICE errCode=" + errCode);

                if (errCode == MIDARIAItfErrorCode.None)
                {
                    // Even when the overall result is a success, a terminal sub-status other than
                    // ok (compared in lower case) is reported as Desactivated.
                    if (reponseMIDARIA.TerminalSubStatus.ToString().ToLower() != "ok")
                        errCode = MIDARIAItfErrorCode.Desactivated;
                }
                reponseMIDARIA = null;
            }
            // Every call that gets this far waits one second before returning, after mutexFct has
            // been released, so other flows can start during the pause.
            Thread.Sleep(1000);

            return errCode;
        }

        //Permet de lancer la fonction d'activation
        public MIDARIAItfErrorCode Activation()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Activation() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            // Same pattern as the other service flows: the blocking flow runs under mutexFct, a
            // null reply leaves Unknown, and any other reply is mapped by ToErrorCode.
            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Activation() NOTICE start");
            ServiceResponse reponseMIDARIA = midariaOPI.StartActivationFlow(m_WorkstationId, LanguageCode.fr, PrinterStatus.Available);
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Activation() ERROR reply is null");
            }

            if (reponseMIDARIA != null)
            {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Activation() NOTICE errCode=" + errCode);
            }

            return errCode;
        }

        //Permet de lancer la fonction de désactivation
        public MIDARIAItfErrorCode Desactivation()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Desactivation() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Desactivation() NOTICE start");
            // Blocks until the terminal answers the deactivation flow.
            ServiceResponse reponseMIDARIA = midariaOPI.StartDeactivationFlow(m_WorkstationId, LanguageCode.fr, PrinterStatus.Available);
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Desactivation() ERROR reply is null");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Desactivation() NOTICE errCode=" + errCode);
            }

            return errCode;
        }

        //Permet de lancer la fonction de clôture TPE
        public MIDARIAItfErrorCode FinalBalance()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FinalBalance() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "FinalBalance() NOTICE start");
            // Blocks until the terminal finishes the final balance flow; its printouts arrive
            // through the Printer and JournalPrinter events meanwhile.
            ServiceResponse reponseMIDARIA = midariaOPI.StartFinalBalanceFlow(m_WorkstationId, LanguageCode.fr, PrinterStatus.Available);
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FinalBalance() ERROR reply is null");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "FinalBalance() NOTICE errCode=" + errCode);
            }

            return errCode;
        }

        //Permet de lancer la fonction de TMS
        public MIDARIAItfErrorCode TransmissionTMS()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TransmissionTMS() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TransmissionTMS() NOTICE start");
            // Blocks until the TMS transmission flow ends; the result comes only from
            // OverallResult.
            ServiceResponse reponseMIDARIA = midariaOPI.StartTransmissionFlow(m_WorkstationId, LanguageCode.fr, PrinterStatus.Available);
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA==null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TransmissionTMS() ERROR reply is null");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TransmissionTMS() NOTICE done errCode=" + errCode);
            }

            return errCode;
        }
        
        //Permet de lancer la fonction de contact TMS
        public MIDARIAItfErrorCode ContactTMS()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ContactTMS() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ContactTMS() NOTICE start");
            // Blocks until the TMS contact flow ends, under the same mutexFct as a payment.
            ServiceResponse reponseMIDARIA = midariaOPI.StartContactTMSFlow(m_WorkstationId, LanguageCode.fr, PrinterStatus.Available);
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA==null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ContactTMS() ERROR reply is null");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ContactTMS() NOTICE done errCode=" + errCode);
            }

            return errCode;
        }
        
        //Demande la réimpression du dernier ticket
        public MIDARIAItfErrorCode ReprintLastTicket()
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;

            //Controles
            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReprintLastTicket() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }
            
            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReprintLastTicket() NOTICE start");
            // Card service request with a zero amount and EUR fixed, whatever currency
            // StartTransaction uses. Output printed while no payment is in progress is raised as
            // Other.
            CardServiceResponse reponseMIDARIA = midariaOPI.StartCardServiceFlow
            (
                m_WorkstationId,
                CardServiceRequestType.TicketReprint,
                LanguageCode.fr,
                0, 0,
                PrinterStatus.Available,
                JournalPrinterStatus.Available,
                EJournalStatus.Available,
                Currency.EUR,
                0
            );
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReprintLastTicket() ERROR reply is null");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReprintLastTicket() NOTICE done errCode=" + errCode);
            }

            return errCode;
        }

        //Demande répètition du dernier message
        public MIDARIAItfErrorCode RepeatLastMessage(out MIDARIAItfErrorCode originalErrorCode)
        {
            MIDARIAItfErrorCode errCode = MIDARIAItfErrorCode.Unknown;
            // Set before any check so the out parameter has a value on every return path.
            originalErrorCode = MIDARIAItfErrorCode.Unknown;

            //Controles
            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RepeatLastMessage() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }
            
            mutexFct.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RepeatLastMessage() NOTICE start");
            // Uses the same zero-amount, EUR-fixed card service request as ReprintLastTicket, with
            // the RepeatLastMessage request type.
            CardServiceResponse reponseMIDARIA = midariaOPI.StartCardServiceFlow
            (
                m_WorkstationId, CardServiceRequestType.RepeatLastMessage,
                LanguageCode.fr,
                0, 0,
                PrinterStatus.Available,
                JournalPrinterStatus.Available,
                EJournalStatus.Available,
                Currency.EUR,
                0
            );
            mutexFct.ReleaseMutex();

            if (reponseMIDARIA == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RepeatLastMessage() ERROR reply is null");
            } else {
                errCode = ToErrorCode(reponseMIDARIA.OverallResult);
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RepeatLastMessage() NOTICE done errCode=" + errCode);
                // The original result is read only when the repeat request itself succeeded;
                // otherwise originalErrorCode stays Unknown.
                if (errCode == MIDARIAItfErrorCode.None)
                    originalErrorCode = ToErrorCode(reponseMIDARIA.OriginalOverallResult);
            }

            return errCode;
        }

        //Demande le démarrage d'une transaction en mode synchrone
        public MIDARIAItfErrorCode StartTransaction(int Montant, string currency)
        {
            //Controle
            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartTransaction() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            LanguageCode language = ToLanguage(m_Language);
            PrinterStatus printerStatus = m_ImpStatus ? PrinterStatus.Available : PrinterStatus.PaperEnpty;
            JournalPrinterStatus journalStatus = JournalPrinterStatus.Available;
            EJournalStatus ejournalstatus = EJournalStatus.Available;
            // Enum.Parse is case-sensitive and throws for a null or unknown currency name. This
            // happens before any field or state change, so the interface keeps its current state.
            Currency midariaCurrency = Enum.Parse<Currency>(currency);

            //Initialisation donnees membres
            m_MontantPaiement = Montant;
            // The state then moves to PaymentInProgress before the flow, so the delivery-box
            // handler accepts requests and printed receipts are tagged as customer receipts.
            m_PaiementErrCode = MIDARIAItfErrorCode.Unknown;

            //Mise à jour de l'état
            SetCurrentState(MIDARIAState.PaymentInProgress);

            //Starts the flow
            if (!midariaOPI.PingTerminal(1000))
            {
                // A terminal that does not answer a one-second ping gives FlowTimedOut without
                // starting the card flow; the state still returns to Idle below.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartTransaction() ERROR no answer to ping");
                m_PaiementErrCode = MIDARIAItfErrorCode.FlowTimedOut;

            } else { 

                // mutexFct is held for the whole blocking card flow, so other flows from other
                // threads wait until the payment ends. ConfirmPayment and CancelTransaction do not
                // take it and can run meanwhile.
                mutexFct.WaitOne();
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartTransaction() NOTICE Amount=" + m_MontantPaiement + " language=" + language 
                    + "printerStatus=" + printerStatus + " journalPrinter=available, ejournalstatus=available, currency=" + currency);
                // The cast to decimal comes before the division so cents are kept: 1250 gives
                // 12.50, where integer division would give 12. The currency is the configured one.
                CardServiceResponse reponseMIDARIA = midariaOPI.StartCardServiceFlow(
                    m_WorkstationId, CardServiceRequestType.CardPayment,
                    language, 0, 0, 
                    printerStatus, journalStatus, ejournalstatus, midariaCurrency, (decimal)m_MontantPaiement / 100);
                mutexFct.ReleaseMutex();

                if (reponseMIDARIA==null)
                {
				    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartTransaction() ERROR reply is null");
                    m_PaiementErrCode = MIDARIAItfErrorCode.Unknown;

                } else { 

                    // This value is returned and also kept for GetPaymentErrCode.
                    m_PaiementErrCode = ToErrorCode(reponseMIDARIA.OverallResult);
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartTransaction() NOTICE done errCode=" + m_PaiementErrCode);

                    // Apparently, start card service may return before TPE exits from delivery box => wait a few seconds
                    Thread.Sleep(2000);
                }
            }

            //Retour etat initial
            SetCurrentState(MIDARIAState.Idle);

            return m_PaiementErrCode;
        }

        //Demande d'annulation de la transaction
        public MIDARIAItfErrorCode CancelTransaction()
        {
            if (midariaOPI == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelTransaction() ERROR midariaOPI is null");
                return MIDARIAItfErrorCode.Unknown;
            }

            // Asks the flow manager to abort without taking mutexFct, so it can reach a flow
            // blocked in StartTransaction. None only means the request was passed on; the flow's
            // own result tells how it ended.
            midariaOPI.RequestAbort();
            return MIDARIAItfErrorCode.None;
        }

        /**************************/
        /****    Evenements    ****/
        /**************************/
        private void midariaOPI_DeliveryBox(object sender, FlowManagerEventArgs e)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "midariaOPI_DeliveryBox() NOTICE start");
            // Only a request that arrives during a payment sets WaitingForConfirmation and raises
            // DeliveryBox. After an earlier Busy reply the state is still WaitingForConfirmation,
            // so a repeated request skips the notification and resumes waiting.
            if (currentState == MIDARIAState.PaymentInProgress)
            {
                SetCurrentState(MIDARIAState.WaitingForConfirmation);
                NotifyDeliveryBox();
            }

            // Polls up to 100 times, every 100 ms, for about ten seconds, until ConfirmPayment
            // moves the state on. If a DeliveryBox subscriber confirms synchronously, the loop
            // exits at once.
            int cpt = 100;
            while (currentState == MIDARIAState.WaitingForConfirmation && cpt > 0)
            {
                cpt--;
                Thread.Sleep(100);
            }

            // Branch order matters: a confirmation or cancellation wins even if it lands on the
            // last poll, and Busy is replied only when the wait ran out with no answer.
            if (currentState == MIDARIAState.PaymentConfirmed)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "midariaOPI_DeliveryBox() NOTICE Confirm OK, amount=" + m_MontantDistribue);
                // Converted to decimal before dividing so cents are kept: 1250 becomes 12.50.
                e.DeliveredAmount = Convert.ToDecimal(m_MontantDistribue);
                e.DeliveredAmount = e.DeliveredAmount/100;
                e.Success = true;

            } else if (currentState == MIDARIAState.PaymentCancelled) {
                e.Success = false;
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "midariaOPI_DeliveryBox() WARNING delivery cancelled");

            } else if (cpt == 0) {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "midariaOPI_DeliveryBox() WARNING product still being delivered, wait");
                e.Busy = true;

            } else {
                // Reached when the request came with no payment in progress: the loop did not wait
                // (cpt is still 100) and the state is neither confirmed nor cancelled.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "midariaOPI_DeliveryBox() ERROR product delivery failed with unknown reason");
                e.Success = false;
            }

            // After an answer the state goes back to PaymentInProgress, so the receipts that
            // follow are tagged as customer receipts and a later delivery request is handled
            // again. After Busy it stays WaitingForConfirmation.
            if (currentState == MIDARIAState.PaymentConfirmed || currentState == MIDARIAState.PaymentCancelled)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "midariaOPI_DeliveryBox() NOTICE back to paymentinprogress state");
                SetCurrentState(MIDARIAState.PaymentInProgress);
            }
        }

        private void midariaOPI_EJournal(object sender, FlowManagerEventArgs e)
        {
            // The raw XML is passed on unchanged and the request is always acknowledged as
            // successful.
            EJournalMIDARIA.WriteLine(e.DeviceRequest.OutputXML);
            e.Success = true;
        }

        private void midariaOPI_Printer(object sender, FlowManagerEventArgs e)
        {
            // XmlToText throws on malformed XML, and the exception leaves this handler before
            // Success is set.
            string xmlTicket = e.DeviceRequest.OutputXML;
            string textTicket = XmlToText(xmlTicket);

            // Receipts printed during a payment, including after a confirmation resets the state,
            // are customer receipts. Printing while idle or while waiting for confirmation is
            // raised as Other.
            if (currentState == MIDARIAState.PaymentInProgress)
                NotifyTicket(MIDARIATicketType.CustomerReceipt, textTicket);
            else
                NotifyTicket(MIDARIATicketType.Other, textTicket);

            e.Success = true;
        }

        private void midariaOPI_JournalPrinter(object sender, FlowManagerEventArgs e)
        {
            string xmlTicket = e.DeviceRequest.OutputXML;
            string textTicket = XmlToText(xmlTicket);

            // Journal printer output is always raised as a merchant receipt, whatever the state.
            NotifyTicket(MIDARIATicketType.MerchantReceipt, textTicket);
            e.Success = true;
        }

        private void midariaOPI_CashierDisplay(object sender, FlowManagerEventArgs e)
        {
            // Confirmation prompts are always refused with false, and other non-null commands are
            // only logged. In every case the message text is converted, logged and reported as
            // handled.
            if (e.DeviceRequest.Command == DeviceRequestCommand.GetConfirmation.ToString())
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "midariaOPI_CashierDisplay() WARNING received confirmation request, unhandled, reply no");
                e.DeviceResponseInBoolean = false;

            } else if (e.DeviceRequest.Command != null) {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "midariaOPI_CashierDisplay() WARNING unknown command:" + e.DeviceRequest.Command);
            }

            string xmlMessage = e.DeviceRequest.OutputXML;
            string texteMessage = XmlToText(xmlMessage);
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "midariaOPI_CashierDisplay() NOTICE message to display\r\n" + texteMessage);

            e.Success = true;
        }

        /**************************/
        /**** Fonctions Interne ***/
        /**************************/
		private void NotifyTicket(MIDARIATicketType type, string texte)
		{
			try
			{
                // A subscriber exception is caught and logged here, so the terminal's print
                // request is still answered with Success.
                if (this.Ticket != null) {
                    Ticket(type, texte);
                }

			} catch(System.Exception exc) {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "NotifyTicket() WARNING failed with exception " + exc.Message);
			}
		}		

        private void NotifyDisplayMessage(string message)
        {
            // With no DisplayMessage subscriber the message is only logged.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NOTICE NotifyDisplayMessage() " + message);

            if (DisplayMessage != null) {
                DisplayMessage(message);
            }
        }

		private void NotifyDeliveryBox() 
		{
            // Runs synchronously inside the delivery-box handler before its ten-second wait
            // starts, so time spent in a subscriber adds to the terminal's total wait.
            if (DeliveryBox != null) {
                DeliveryBox();
            }
		}

        private LanguageCode ToLanguage(string strLanguage)
        {
            // Null becomes an empty string and so reaches the French default. The input is
            // lower-cased before comparing with each enum name, so FR and Fr both match fr.
            if (strLanguage == null)
                strLanguage = "";

            strLanguage = strLanguage.ToLower();

            LanguageCode languageCode;

            if (strLanguage == LanguageCode.it.ToString()) {
                languageCode = LanguageCode.it;

            } else if (strLanguage == LanguageCode.es.ToString()) {
                languageCode = LanguageCode.es;

            } else if (strLanguage == LanguageCode.en.ToString()) {
                languageCode = LanguageCode.en;

            } else if (strLanguage == LanguageCode.fr.ToString()) {
                languageCode = LanguageCode.fr;

            } else if (strLanguage == LanguageCode.de.ToString()) {
                languageCode = LanguageCode.de;
            } else if (strLanguage == LanguageCode.nl.ToString()) {
                languageCode = LanguageCode.nl;

            } else { 
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ToLanguage() WARNING unknown language " + m_Language + " default: French");
                languageCode = LanguageCode.fr;
            }

            return languageCode;
        }

        //Transforme un message XML en TXT
        private string XmlToText(string xmlString)
        {
            // Takes the children of the root Output element, skips those with empty text, wraps
            // each one to 30 characters and joins them with CR LF. A document whose root is not
            // Output yields an empty string.
            string text = "";

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external resources named in the document are not fetched while it
            // loads.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlString);

            XmlNode xmlNode = xmlDoc.SelectSingleNode("Output");
            if (xmlNode != null)
            {
                foreach (XmlNode childNode in xmlNode.ChildNodes)
                {
                    if (!string.IsNullOrEmpty(childNode.InnerText))
                    {
                        // A child longer than 30 characters already ends with CR LF from
                        // DecoupeChaine, so this separator leaves an empty line after it.
                        if (text != "")
                            text += "\r\n";

                        text += DecoupeChaine(childNode.InnerText, 30);
                    }
                }
            }

            return text;
        }

        //Retourne une chaine dont les lignes sont de LargeurImp au maximum
        private string DecoupeChaine(string chaine, byte LargeurImp)
        {
            int i;
            string texte;
            string chaineDecoupee = "";

            // A string of at most LargeurImp characters comes back unchanged with no trailing CR
            // LF. A longer one is cut into windows of LargeurImp characters, and every line it
            // emits ends with CR LF.
            if (chaine.Length <= LargeurImp)
                return chaine;

            //Recherche du texte à imprimer jusqu'à fin de la chaîne
            for (i = 0; i < chaine.Length;)
            {
                //recherche du texte à imprimer jusqu'à prochain retour chariot  
                if (chaine.Length >= i + LargeurImp)
                {
                    texte = chaine.Substring(i, LargeurImp);
                }
                else
                {
                    texte = chaine.Substring(i);
                }

                // Recherche si le texte comporte un retour chariot (\r ou \n)
                int iRetCha = texte.IndexOf("\r");
                // A CR is searched first; an LF is looked for only when the window holds no CR.
                if (iRetCha == -1)
                {
                    iRetCha = texte.IndexOf("\n");
                }

                if (iRetCha > 0)
                {
                    // Le texte contient un retour chariot : on ne prend que le texte avant le retour chariot pour impression courante
                    chaineDecoupee += texte.Substring(0, iRetCha) + "\r\n";
                    // i stops on the break itself, so the next pass finds it at position 0 and
                    // steps over it one character at a time. With width 30 and "ABCDE", CR, LF,
                    // then 28 letters: "ABCDE" is emitted, i goes 5, 6, 7, and the 28 letters form
                    // the last line.
                    i += iRetCha;
                }
                else if (iRetCha == 0)
                {
                    // Retour chariot en début de chaine : saut chariot
                    i++;
                }
                else
                {
                    // La chaîne ne comporte pas de retour chariot : saut ligne imprimante
                    chaineDecoupee += texte + "\r\n";
                    // For example, 70 characters with no break give lines of 30, 30 and 10
                    // characters; the last window is shorter because Substring(i) took the
                    // remainder.
                    i += LargeurImp;
                }
            }

            return chaineDecoupee;
        }

		//transforme le code retour MIDARIA en enum
        private MIDARIAItfErrorCode ToErrorCode(string strResult)
		{
            MIDARIAItfErrorCode erreurMIDARIA;

            // Compares the reply string with the enum names of both response types, and Success of
            // either maps to None. A null or unlisted string becomes Unknown and is logged, while
            // UnknownStatus becomes Unknown without a log line.
            if (strResult == CardServiceResponseOverallResult.Success.ToString()
                || strResult == ServiceResponseOverallResult.Success.ToString())
            {
                erreurMIDARIA = MIDARIAItfErrorCode.None;

            } else if (strResult == ServiceResponseOverallResult.ConnectionError.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.CommunicationError;

            } else if (strResult == ServiceResponseOverallResult.DayClosed.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.DayClosed;

            } else if (strResult == ServiceResponseOverallResult.Deactivated.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.Desactivated;

            } else if (strResult == ServiceResponseOverallResult.DeviceUnavailable.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.DeviceUnavailable;

            } else if (strResult == ServiceResponseOverallResult.Failure.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.Failure;

            } else if (strResult == ServiceResponseOverallResult.FlowTimedOut.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.FlowTimedOut;

            } else if (strResult == ServiceResponseOverallResult.FormatError.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.FormatError;

            } else if (strResult == ServiceResponseOverallResult.MissingMandatoryData.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.MissingMandatoryData;

            } else if (strResult == ServiceResponseOverallResult.ParsingError.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.ParsingError;

            } else if (strResult == ServiceResponseOverallResult.TimedOut.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.TimeOut;

            } else if (strResult == ServiceResponseOverallResult.UnknownStatus.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.Unknown;

            } else if (strResult == ServiceResponseOverallResult.ValidationError.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.ValidationError;

            } else if (strResult == CardServiceResponseOverallResult.Aborted.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.Aborted;

            } else if (strResult == CardServiceResponseOverallResult.PrintLastTicket.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.ReprintLastTicket;

            } else if (strResult == CardServiceResponseOverallResult.Busy.ToString()) {
				erreurMIDARIA = MIDARIAItfErrorCode.TerminalBusy;

            } else {
				erreurMIDARIA = MIDARIAItfErrorCode.Unknown;
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ToErrorCode() ERROR unknown error code " + strResult);
			}

			return erreurMIDARIA;
		}

        //Type des erreurs remontées par l'interface
        public enum MIDARIAItfErrorCode
        {
            None = 0,
            CommunicationError = 1,
            Desactivated = 2,
            DayClosed = 3,
            DeviceUnavailable = 4,
            Failure = 5,
            FlowTimedOut = 6,
            FormatError = 7,
            MissingMandatoryData = 8,
            ParsingError = 9,
            TimeOut = 10,
            ValidationError = 11,
            Aborted = 12,
            ReprintLastTicket = 13,
            TerminalBusy = 14,
            /// <summary>
            /// Also returned for a null reply or a missing flow manager, as well as for
            /// unrecognised result strings.
            /// </summary>
            Unknown = 10000
        }

        //Type d'état de l'interface 
		public enum MIDARIAState
		{
			/// <summary>
			/// One payment runs Idle, PaymentInProgress, then WaitingForConfirmation during a
			/// delivery-box request, then PaymentConfirmed or PaymentCancelled until the handler
			/// sets PaymentInProgress again, and Idle when StartTransaction returns.
			/// </summary>
			Idle = 0,
			PaymentInProgress = 1,
			WaitingForConfirmation = 2,
			PaymentConfirmed = 3,
			PaymentCancelled = 4
		}

        //Type de ticket remonté par l'interface 
        public enum MIDARIATicketType
        {
            /// <summary>
            /// CustomerReceipt and Other depend on the state when the Printer event arrives;
            /// MerchantReceipt comes from the journal printer.
            /// </summary>
            CustomerReceipt = 0,
            MerchantReceipt = 1,
            Other = 2
        }

        //Delegue
        public event TicketHandler Ticket;
        /// <summary>
        /// Raised only through NotifyDisplayMessage.
        /// </summary>
        public event DisplayMessageHandler DisplayMessage;
        /// <summary>
        /// Raised when the terminal asks for delivery during a payment. The answer must come
        /// through ConfirmPayment within about ten seconds, or the terminal gets a Busy reply.
        /// </summary>
        public event DeliveryBoxHandler DeliveryBox;
        /// <summary>
        /// texteTicket is the receipt already converted to text, with lines of at most 30
        /// characters separated by CR LF.
        /// </summary>
        public delegate void TicketHandler(MIDARIATicketType TypeTicket, string texteTicket);
        public delegate void DisplayMessageHandler(string message);
        public delegate void DeliveryBoxHandler();
    }
}
