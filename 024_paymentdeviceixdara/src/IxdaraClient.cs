/*
 * Drives a card payment terminal through a native wrapper. Each request is a string of
 * brace-tagged fields, sent on a service channel, and the reply is polled for on that same
 * channel. Initialize must succeed first; until then each request method returns -1. SendMessage
 * is the shared path for requests that wait for a reply. It sends once, then polls until a message
 * on the requested service arrives or the timeout passes. Messages from other services go to
 * TreatUnsolicitedResponse, which raises the display and card events. Replies are read with
 * GetTagValue, and their RS code becomes 0 on success or the code itself otherwise; Record
 * rebuilds its request from the transaction that Autorisation filled.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Elvotor.Util;

namespace payment_device_ixdara
{
    class IxdaraClient
    {
        private const string ModuleName = "IxdaraClient";

        /// <summary>
        /// Native wrapper that carries every call to the terminal. It is created in the
        /// constructor, opened by Initialize, and closed and released by the finalizer.
        /// </summary>
        private IxdaraNativeWrapper m_ixdaraLib;
        /// <summary>
        /// Set only when SWimApiOpen returns OK or ALREADY. Every request method checks it first,
        /// and the finalizer uses it to decide whether to close the native API.
        /// </summary>
        private bool m_Initialised;
        /// <summary>
        /// Configuration that is read at each call for paths, timeouts, currency and payment
        /// options.
        /// </summary>
        private IxdaraParam m_param;
        /// <summary>
        /// Text built up from successive s6 c20 display paragraphs by TreatS6C20Command. It
        /// persists between messages and is cleared only when a paragraph carries EC=1.
        /// </summary>
        private string m_currentMessageToDisplay;

        public enum eTerminalModel
        {
            TERMINAL_MODEL_UX300 = 0,
            TERMINAL_MODEL_UX410 = 1,
            TERMINAL_MODEL_UNKNOWN = 2
        };

        /// <summary>
        /// Stays TERMINAL_MODEL_UNKNOWN until a successful SoftReset reports a D9B value of 640 or
        /// 671; no other method changes it.
        /// </summary>
        private eTerminalModel m_terminalModel;

        public IxdaraClient(IxdaraParam param)
        {
            m_Initialised = false;
            m_currentMessageToDisplay = "";
            m_terminalModel = eTerminalModel.TERMINAL_MODEL_UNKNOWN;
            m_param = param;
            // NativeLibFolder is set through the type, so it is static and shared by every
            // wrapper; it is assigned before the wrapper instance is created.
            IxdaraNativeWrapper.NativeLibFolder = param.global.IxdaraClientPath;
            m_ixdaraLib = new IxdaraNativeWrapper();
        }

        ~IxdaraClient()
        {
            // Runs on the finalizer thread, so an exception from closing the native API is logged
            // and not rethrown; an uninitialised client skips the close entirely.
            if (m_Initialised)
            {
                try
                {
                    m_ixdaraLib.SWimApiClose();
                    m_ixdaraLib = null;
                }
                catch (Exception ex)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "IxdaraClient() destructor, error " + ex.Message);
                }
                m_Initialised = false;
            }
        }

        public eTerminalModel GetTerminalModel()
        {
            return m_terminalModel;
        }

        /// <summary>
        /// Initialise le client de paiement
        /// </summary>
        /// <returns></returns>
        public int Initialize()
        {
            // Result is 0 when the native API opens or was already open, -1 when SWimApiOpen
            // returns any other error, and -2 when an exception is thrown during the attempt.
            int ret;

            // A second call after success returns 0 at once without reopening, while a call after
            // a failure tries SWimApiOpen again.
            if(m_Initialised)
            {
                return 0;
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName,
                "Initialize() SWIM Trace=" + m_param.global.IxdaraTraceFilePath +
                " MaxSize=" + m_param.global.IxdaraTraceFileMaxSize.ToString() +
                " swimPath=" + m_param.global.IxdaraClientPath);

            try
            {
                string executablePath;
                // The program passed to SWimApiOpen is chosen by OS and looked up in
                // IxdaraClientPath; for example, a Linux host with the default path "." gives
                // "./start_mcl.lux" from Path.Combine.
                if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    executablePath = Path.Combine(m_param.global.IxdaraClientPath, "start_mcl.lux");
                }
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    executablePath = Path.Combine(m_param.global.IxdaraClientPath, "mcl_71.exe");
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Initialize() ERROR Unkwnown OS type");
                    executablePath = Path.Combine(m_param.global.IxdaraClientPath, "unknown.exe");
                }

                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName,
                    "SWipApiOpen() " + m_param.global.IxdaraTraceFilePath + ", " +
                    m_param.global.IxdaraTraceFileMaxSize.ToString() + ", 1, " +
                    executablePath + ", 0");

                IxdaraNativeWrapper.SWimApiError err =
                    m_ixdaraLib.SWimApiOpen(m_param.global.IxdaraTraceFilePath, (UInt32)m_param.global.IxdaraTraceFileMaxSize,
                        1, executablePath, 0);

                // SWIMAPI_ERROR_ALREADY counts as success, so opening over a native session that
                // is already open still marks this client initialised.
                if(err == IxdaraNativeWrapper.SWimApiError.SWIMAPI_OK ||
                    err == IxdaraNativeWrapper.SWimApiError.SWIMAPI_ERROR_ALREADY)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Initialize() suceeded");
                    m_Initialised = true;
                    ret = 0;
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Initialize() failed with err " + err.ToString());
                    m_Initialised = false;
                    ret = -1;
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Initialize() error " + ex.Message);
                m_Initialised = false;
                ret = -2;
            }
            return ret;
        }

        /// <summary>
        /// Affiche un message à l'écran de la borne
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public int DisplayMessage(string message)
        {
            int ret;
            string longMessageTag;
            string stringOut;
            string sendBuffer;

            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DisplayMessage() failed, not initialized");
                return -1;
            }

            // A message of more than 64 characters sends TM93=1, otherwise TM93=2. For example, a
            // 70-character text gives "{SV}s4{CD}c15{TM93}1{TM2}" followed by the text.
            if (message.Length > 64)
            {
                longMessageTag = "1";
            }
            else
            {
                longMessageTag = "2";
            }

            sendBuffer = "{SV}s4{CD}c15";
            sendBuffer += "{TM93}" + longMessageTag;
            sendBuffer += "{TM2}" + message;

            // Waits up to 10000 ms on service s4. Only RS 1 or 10 becomes 0; another RS is
            // returned as its number, a missing RS as -1, and a failed send or wait keeps
            // SendMessage's -1 or -2.
            ret = SendMessage("s4", sendBuffer, 10000, out stringOut);
            if(ret == 0 && !string.IsNullOrEmpty(stringOut))
            {
                EFtagDataResult res = GetResult(stringOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }
            return ret;
        }

        /// <summary>
        /// Ouvre une session de paiement
        /// </summary>
        /// <param name="NomIlot"></param>
        /// <param name="IdStation"></param>
        /// <returns></returns>
        public int OpenSession(string NomIlot, UInt32 IdStation)
        {
            int ret;
            string sendBuffer;
            string messageOut;

            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenSession() failed, not initialized");
                return -1;
            }

            // Service s0 command c2g carries the island name in D7V and the station id in PS, the
            // same tags that Autorisation and Record send from IxdaraMerchantParam.
            sendBuffer = "{SV}s0{CD}c2g";
            sendBuffer += "{D7V}" + NomIlot;
            sendBuffer += "{PS}" + IdStation.ToString();
            sendBuffer += "{TT}2";
            sendBuffer += "{DBU}2";
            // Allows 900000 ms, which is 15 minutes, for the reply. The RS result is then mapped
            // the same way as in DisplayMessage.
            ret = SendMessage("s0", sendBuffer, 900000, out messageOut);
            if (ret == 0 && !string.IsNullOrEmpty(messageOut))
            {
                EFtagDataResult res = GetResult(messageOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }
            return ret;
        }

        /// <summary>
        /// Attend l'insertion d'une carte
        /// </summary>
        /// <returns></returns>
        public int WaitCardInsertion()
        {
            // Always asks for the terminal prompt and uses CardInsertionTimeoutMs, cast from int
            // to uint.
            return WaitCardInsertion(true, (uint)m_param.global.CardInsertionTimeoutMs);
        }

        public int WaitCardInsertion(bool displayMessage, UInt32 timeoutMs)
        {
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitCardInsertion() failed, not initialized");
                return -1;
            }

            string sendBuffer;

            // True sends "2" in the TM10 field and false sends "1".
            string displayMessageTag = displayMessage ? "2" : "1";

            sendBuffer = "{SV}s4";
            sendBuffer += "{CD}c18";
            sendBuffer += "{TM10}" + displayMessageTag;
            // TM0 carries the timeout divided by 100 with integer division, while the local wait
            // adds 10000 ms of margin. For example, 30000 ms sends TM0=300 and waits up to 40000
            // ms, and 150 ms sends TM0=1.
            sendBuffer += "{TM0}" + (timeoutMs / 100).ToString();
            string messageOut;
            int ret = SendMessage("s4", sendBuffer, 10000 + timeoutMs, out messageOut);
            if (ret == 0 && !string.IsNullOrEmpty(messageOut))
            {
                EFtagDataResult res = GetResult(messageOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }
            if (ret == 0)
            {
                string resultValue;
                // Reading TM80 only decides whether to write the log line; it does not change the
                // returned value.
                resultValue = GetTagValue("TM80", messageOut);
                if(resultValue == "TM10")
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitCardInsertion() card was inserted");
                }
            }
            return ret;
        }

        /// <summary>
        /// Attend que la carte bancaire soit retirée
        /// </summary>
        /// <returns></returns>
        public int WaitCardRemoval(bool displayMessage, uint timeoutMs)
        {
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitCardRemoval() failed, not initialized");
                return -1;
            }

            string sendBuffer;

            string displayMessageTag = displayMessage ? "2" : "1";

            sendBuffer = "{SV}s4";
            sendBuffer += "{CD}c18";
            // Same request as WaitCardInsertion but with TM11 in place of TM10, and the log check
            // looks for TM80 equal to TM11. The timeout is sent and waited on the same way, e.g.
            // 20000 ms gives TM0=200 and a 30000 ms local wait.
            sendBuffer += "{TM11}" + displayMessageTag;
            sendBuffer += "{TM0}" + (timeoutMs / 100).ToString();
            string messageOut;
            int ret = SendMessage("s4", sendBuffer, 10000 + timeoutMs, out messageOut);
            if (ret == 0 && !string.IsNullOrEmpty(messageOut))
            {
                EFtagDataResult res = GetResult(messageOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }
            if (ret == 0)
            {
                string resultValue;
                resultValue = GetTagValue("TM80", messageOut);
                if (resultValue == "TM11")
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitCardRemoval() card was removed");
                }
            }
            return ret;
        }

        /// <summary>
        /// <para>Authorisation</para>
        /// </summary>
        /// <param name="amount">Amount in centimes</param>
        /// <param name="language">Language ISO code in lower case</param>
        /// <param name="merchantParam"></param>
        /// <param name="transac">ouptut</param>
        /// <returns></returns>
        public int Autorisation(UInt32 amount, string language, IxdaraMerchantParam merchantParam, out IxdaraTransaction transac)
        {
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation() failed, not initialized");
                transac = null;
                return -1;
            }

            // The transaction is created before sending so its reference can go into E7. The
            // caller receives it even when authorisation fails, with the code stored by
            // SetAutorisationResult.
            transac = new IxdaraTransaction();

            string sendBuffer;

            sendBuffer = "{SV}s0{CD}c5";
            // The amount goes out as a plain integer and D0 as the configured numeric currency
            // code; for example, 1250 with the default configuration gives "{D10}1250{D0}978".
            sendBuffer += "{D10}" + amount.ToString();
            sendBuffer += "{D0}" + m_param.global.IxdaraCurrencyCode.ToString();
            sendBuffer += "{D13}" + (m_param.global.IxdaraAllowTestCards ? "1" : "0");
            sendBuffer += "{D7V}" + merchantParam.NumIlot;
            sendBuffer += "{PS}" + merchantParam.IdStation.ToString();
            sendBuffer += "{E7}" + transac.reference;
            sendBuffer += "{TT}2";
            sendBuffer += "{D3H}11"; // D3H : 1 ticket commercant, 1 ticket client
            // Optional tags are appended only when set: EG when a language is given, D2D when
            // PaymentMediaAllowed is non-zero, and E6 when the merchant parameters carry one.
            if (!string.IsNullOrEmpty(language))
            {
                sendBuffer += "{EG}" + language;
            }
            if (m_param.global.PaymentMediaAllowed != 0)
            {
                sendBuffer += "{D2D}" + m_param.global.PaymentMediaAllowed.ToString();
            }


            // The secondary host and port are sent only together with a primary host, so a
            // secondary address alone is dropped. Record applies the same rule to the merchant
            // parameters held by the transaction.
            if (!string.IsNullOrEmpty(merchantParam.ServerIPAddressPrimary))
            {
                sendBuffer += "{HO1}" + merchantParam.ServerIPAddressPrimary;
                sendBuffer += "{SV1}" + merchantParam.ServerPortPrimary.ToString();
                if (!string.IsNullOrEmpty(merchantParam.ServerIpAddressSecondary))
                {
                    sendBuffer += "{HO2}" + merchantParam.ServerIpAddressSecondary;
                    sendBuffer += "{SV2}" + merchantParam.ServerPortSecondary.ToString();
                }
            }
            if (!string.IsNullOrEmpty(merchantParam.E6Tag))
            {
                sendBuffer += "{E6}" + merchantParam.E6Tag;
            }
            // StartAutorisation is called before the request goes out, with the same amount,
            // currency and merchant parameters that are sent.
            transac.StartAutorisation(amount, (UInt32)m_param.global.IxdaraCurrencyCode, merchantParam);
            string messageOut;
            int ret;
            // The wait uses AutorisationTimeoutMs. A send or wait failure leaves -1 or -2 and
            // skips both the RS mapping and the ticket handling below.
            ret = SendMessage("s0", sendBuffer, (UInt32)m_param.global.AutorisationTimeoutMs, out messageOut);
            if (ret == 0)
            {
                ret = GetResultInt(messageOut);
                // Here RS 1 to 10 count as success, so RS 10 (RESULT_OK_ONLINE) gives 0, as in
                // the GetResult checks elsewhere. RS 0 becomes -1. A missing
                // or non-numeric RS is already -1, and other codes pass through, e.g. 35 for
                // RESULT_CUSTOMER_CANCEL.
                if (ret >= (int)EFtagDataResult.RESULT_OK && ret <= (int)EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else if (ret == 0)
                {
                    // unknown error code
                    ret = -1;
                }

                // The D3L customer ticket is kept on the transaction whatever the result, so
                // Record can still fall back to it. On a failed authorisation it is also raised
                // through TicketEvent at once.
                string ticketText = GetTagValue("D3L", messageOut);
                if(!string.IsNullOrEmpty(ticketText))
                {
                    transac.customer_ticket = ticketText;
                    if(ret != 0)
                    {
                        // payment failed => notify ticket
                        NotifyTicket(eTypeTicket.TypeTicketClient, ticketText);
                    }
                }
            }
            // The D16, D3A, D17, VWAY, D1E and D1F reply values are stored only on success. Record
            // later sends D16, D17 and VWAY back from this stored data.
            if(ret == 0)
            {
                IxdaraTransaction.sAutorisationInfo autorisationInfo = new IxdaraTransaction.sAutorisationInfo();
                autorisationInfo.nTransac = GetTagValue("D16", messageOut);
                autorisationInfo.Session = GetTagValue("D3A", messageOut);
                autorisationInfo.Seq = GetTagValue("D17", messageOut);
                autorisationInfo.VWay = GetTagValue("VWAY", messageOut);
                autorisationInfo.Date = GetTagValue("D1E", messageOut);
                autorisationInfo.Time = GetTagValue("D1F", messageOut);
                transac.autorisationInfo = autorisationInfo;
            }
            transac.SetAutorisationResult(ret);
            return ret;
        }

        /// <summary>
        /// Soft reset
        /// </summary>
        /// <returns></returns>
        public int SoftReset()
        {
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SoftReset() failed, not initialized");
                return -1;
            }

            string sendBuffer;
            sendBuffer = "{SV}s4{CD}c18";
            // Sends TM16=1 with TM0 set to ResetTimeoutMs / 100, so the default 300000 ms gives
            // TM0=3000. The local wait is a fixed 25000 ms, independent of ResetTimeoutMs.
            sendBuffer += "{TM16}1";
            sendBuffer += "{TM0}" + (m_param.global.ResetTimeoutMs / 100).ToString();
            string messageOut;
            
            int ret = SendMessage("s4", sendBuffer, 25000, out messageOut);
            if(ret == 0)
            {
                EFtagDataResult res = GetResult(messageOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }
            if(ret == 0)
            {
                // Only a successful reset refreshes the model. D9B 640 gives UX300 and 671 gives
                // UX410; any other value, including a missing tag, logs an error and sets UNKNOWN.
                string terminalRev = GetTagValue("D9A", messageOut);
                string terminalType = GetTagValue("D9B", messageOut);
                if(terminalType == "640")
                {
                    m_terminalModel = eTerminalModel.TERMINAL_MODEL_UX300;
                }
                else if(terminalType == "671")
                {
                    m_terminalModel = eTerminalModel.TERMINAL_MODEL_UX410;
                }
                else
                {
                    m_terminalModel = eTerminalModel.TERMINAL_MODEL_UNKNOWN;
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Unknown terminal model " + terminalType);
                }
            }
            return ret;
        }

        /// <summary>
        /// <para>Save transaction info to Ixdara client</para>
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="transac"></param>
        /// <param name="getTicket"></param>
        /// <returns></returns>
        public int Record(UInt32 amount, IxdaraTransaction transac, bool getTicket)
        {
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record() failed, not initialized");
                return -1;
            }
            string sendBuffer;
            sendBuffer = "{SV}s0{CD}c8";
            // Builds a service s0 command c8 request from the transaction's currency and stored
            // authorisation values plus the amount passed here; the amount comes from the
            // parameter, not from the transaction.
            sendBuffer += "{D0}" + transac.currency.ToString();
            sendBuffer += "{D10}" + amount.ToString();
            sendBuffer += "{TT}2";
            sendBuffer += "{D16}" + transac.autorisationInfo.nTransac;
            sendBuffer += "{D17}" + transac.autorisationInfo.Seq;
            sendBuffer += "{E7}" + transac.reference;
            sendBuffer += "{VWAY}" + transac.autorisationInfo.VWay;
            sendBuffer += "{D7V}" + transac.merchantParam.NumIlot;
            sendBuffer += "{PS}" + transac.merchantParam.IdStation.ToString();

            // The same primary and secondary host rule as in Autorisation, applied to the merchant
            // parameters stored on the transaction.
            if (!string.IsNullOrEmpty(transac.merchantParam.ServerIPAddressPrimary))
            {
                sendBuffer += "{HO1}" + transac.merchantParam.ServerIPAddressPrimary;
                sendBuffer += "{SV1}" + transac.merchantParam.ServerPortPrimary.ToString();
                if (!string.IsNullOrEmpty(transac.merchantParam.ServerIpAddressSecondary))
                {
                    sendBuffer += "{HO2}" + transac.merchantParam.ServerIpAddressSecondary;
                    sendBuffer += "{SV2}" + transac.merchantParam.ServerPortSecondary.ToString();
                }
            }
            // StartRecord is called before sending, and SetRecordResult afterwards receives the
            // same 0 or error code that the method returns.
            transac.StartRecord(amount);
            string messageOut;
            int ret = SendMessage("s0", sendBuffer, (UInt32)m_param.global.RecordTimeoutMs, out messageOut);
            if(ret == 0)
            {
                EFtagDataResult res = GetResult(messageOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }

            // With getTicket set, a successful record raises the D3L ticket from its own reply,
            // and a failed one falls back to the ticket kept from Autorisation. Nothing is raised
            // when the chosen text is empty or absent.
            if (getTicket)
            {
                // check for customer ticket in payment answer
                if (ret == 0)
                {
                    string ticketText;
                    ticketText = GetTagValue("D3L", messageOut);
                    if (!string.IsNullOrEmpty(ticketText))
                    {
                        NotifyTicket(eTypeTicket.TypeTicketClient, ticketText);
                    }
                }
                else
                {
                    // result failed
                    string ticketText;
                    ticketText = transac.customer_ticket;
                    if (!string.IsNullOrEmpty(ticketText))
                    {
                        NotifyTicket(eTypeTicket.TypeTicketClient, ticketText);
                    }
                }
            }
            transac.SetRecordResult(ret);
            return ret;
        }

        /// <summary>
        /// Cancel current activity
        /// </summary>
        /// <returns></returns>
        public int Cancel()
        {
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Cancel() impossible, not initialised");
                return -1;
            }
            string sendBuffer;

            // Service s3 command c0 is sent without waiting for a reply, so the return is the
            // native SWimApiError cast to int rather than this class's 0, -1 or -2 results.
            sendBuffer = "{SV}s3{CD}c0";

            return (int)m_ixdaraLib.SWimApiSendMessage("s3", sendBuffer);
        }

        public int AskForNoReceipt(string message, out bool accepted)
        {
            // Cleared first, so every return path, including the uninitialised one, leaves
            // accepted false unless the reply's TM90 is "V".
            accepted = false;
            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AskForNoReceipt() failed, not initialized");
                return -1;
            }

            string sendBuffer;

            sendBuffer = "{SV}s4{CD}c15";
            sendBuffer += "{TM2}" + message;
            sendBuffer += "{TM3}0"; // NO
            // TM0 is a fixed value here, whereas the other requests derive TM0 from their
            // configured timeout; the local wait still uses NoReceiptTimeoutMs.
            sendBuffer += "{TM0}7200";
            if (message.Length > 64)
            {
                // message > 16 characters x 4 lines
                sendBuffer += "{TM93}1";
            }
            else
            {
                sendBuffer += "{TM93}2";
            }

            string messageOut;
            int ret = SendMessage("s4", sendBuffer, (UInt32)m_param.global.NoReceiptTimeoutMs, out messageOut);
            if (ret == 0)
            {
                EFtagDataResult res = GetResult(messageOut);
                if (res == EFtagDataResult.RESULT_OK || res == EFtagDataResult.RESULT_OK_ONLINE)
                {
                    ret = 0;
                }
                else
                {
                    ret = (int)res;
                }
            }

            // Only an RS success with TM90 exactly "V" sets accepted. Any other TM90 value, or
            // none, returns 0 with accepted false.
            if(ret == 0)
            {
                string resultValue = GetTagValue("TM90", messageOut);
                if(!String.IsNullOrEmpty(resultValue))
                {
                    if(resultValue == "V")
                    {
                        accepted = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Envoi d'un message au client Ixdara
        /// </summary>
        /// <param name="service"></param>
        /// <param name="message"></param>
        /// <param name="timeoutMs"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private int SendMessage(string service, string message,
            UInt32 timeoutMs, out string response)
        {
            // Returns 0 once a reply on the same service arrives and -1 when not initialised or
            // when the wait runs out. It returns -2 whenever the last native code seen is not OK,
            // which covers a failed send and also a timeout whose final poll found no message.
            int ret = 0;
            IxdaraNativeWrapper.SWimApiError nativeRetCode;
            long endTime;
            bool timeout = false;
            bool received = false;
            response = null;

            if (!m_Initialised)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendMessage() ERROR server is not initialised");
                return -1;
            }

            // The request goes out once. If SWimApiSendMessage fails, the polling loop is skipped,
            // the result is -2 and response stays null.
            nativeRetCode = m_ixdaraLib.SWimApiSendMessage(service, message);
            if (nativeRetCode == IxdaraNativeWrapper.SWimApiError.SWIMAPI_OK)
            {
                // endTime holds the start tick. The elapsed time is computed with unchecked int
                // subtraction, so it stays correct when TickCount wraps.
                endTime = Environment.TickCount;
                do
                {
                    // Each iteration waits on the native side before the clock is checked, so the
                    // total wait can run past timeoutMs by up to one poll.
                    nativeRetCode = m_ixdaraLib.SWimApiWaitSynchro(200);
                    if (nativeRetCode == IxdaraNativeWrapper.SWimApiError.SWIMAPI_OK)
                    {
                        string serviceOut;
                        string messageOut;
                        nativeRetCode = m_ixdaraLib.SWimApiGetMessage(out serviceOut, out messageOut);
                        if (nativeRetCode ==  IxdaraNativeWrapper.SWimApiError.SWIMAPI_OK)
                        {
                            // Messages for other services do not end the wait; they go to
                            // TreatUnsolicitedResponse, whose return value is ignored. Event
                            // handlers therefore run on this caller's thread during the blocking
                            // call.
                            if (serviceOut == service)
                            {
                                response = messageOut;
                                received = true;
                                ret = 0;

                                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName,
                                    "SendMessage() received final response, service=" + serviceOut + " message=" + messageOut);


                                break;
                            }
                            else
                            {
                                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName,
                                    "SendMessage() intermediate message service=" + serviceOut + " message=" + messageOut);
                                TreatUnsolicitedResponse(serviceOut, messageOut);
                            }
                        }
                    }
                    else if (nativeRetCode != IxdaraNativeWrapper.SWimApiError.SWIMAPI_ERROR_NO_MESS)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                            "SendMessage() ERROR SWimApiWaitSynchro returned " + nativeRetCode.ToString());
                        ret = -1;
                    }
                } while ((uint)unchecked(Environment.TickCount - (int)endTime) <= timeoutMs);
                if (!received)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendMessage() timeout reached waiting answer");
                    timeout = true;
                }
            }
            if(timeout)
            {
                ret = -1;
            }
            if(nativeRetCode != IxdaraNativeWrapper.SWimApiError.SWIMAPI_OK)
            {
                ret = -2;
            }
            return ret;
        }

        /// <summary>
        /// Traitement des messages spontanés du terminal Ixdara
        /// </summary>
        /// <param name="serviceId"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private int TreatUnsolicitedResponse(string serviceId, string message)
        {
            string command;
            int ret = -1;
            // Dispatches on service id: s6 with CD c20 goes to the display handler, any s11 goes
            // to the status handler, and anything else is only logged. The result is -1 for
            // unhandled messages and the handler's result otherwise.
            command = GetTagValue("CD", message);
            // managed services s6 and s11

            if (serviceId == "s6")
            {
                if (command == "c20")
                {
                    ret = TreatS6C20Command(message);
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName,
                        "TreatUnsollicitedResponse() WARNING unknown s6 command " + command + " message=" + message);
                }
            }
            else if (serviceId == "s11")
            {
                ret = TreatS11Command(message);
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                    "TreatUnsolicitedResponse() WARNING unknown service id " + serviceId + " message=" + message);
            }
            return ret;
        }

        /// <summary>
        /// Traitement message pour action affichage de message
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private int TreatS6C20Command(string message)
        {
            Byte nParaTotal;
            Byte nNParaCourant;
            int nEffLigne;
            string completeText;
            int ret;

            try
            {
                // Convert.ToByte turns a missing tag into 0 and throws on text that is not a
                // number from 0 to 255. The catch then returns -1 and leaves the display text
                // unchanged, since every conversion runs before the text is touched.
                Convert.ToByte(GetTagValue("E8", message));

                nParaTotal = Convert.ToByte(GetTagValue("E9", message));

                Convert.ToByte(GetTagValue("EA", message));

                nNParaCourant = Convert.ToByte(GetTagValue("EB", message));

                nEffLigne = (GetTagValue("EC", message) == "1") ? 1 : 0;

                completeText = GetTagValue("ED", message);

                // EC=1 starts a new screen; without it, each paragraph adds its ED text plus CRLF
                // after what is already there.
                if (nEffLigne != 0)
                {
                    // clear display
                    m_currentMessageToDisplay = "";
                }
                m_currentMessageToDisplay += completeText + "\r\n";
                // The event fires when EB equals E9 minus 1, so EB counts from 0; for example,
                // E9=3 notifies after the paragraph with EB=2. E9 of 0 or missing never notifies,
                // because the difference is computed as int -1. The text is not cleared after
                // notifying.
                if (nNParaCourant == nParaTotal - 1)
                {
                    NotifyMesage(m_currentMessageToDisplay);
                }

                ret = 0;
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                    "TreatS6C20Command() failed to extract mandatory parameters. Msg=" + ex.Message +
                    " received msg=" + message);
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Traitement d'un message s11
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private int TreatS11Command(string message)
        {
            int ret;
            try
            {
                string flashInfo;
                flashInfo = GetTagValue("D3G", message);
                // Only D3G "wco" raises an event, CardInsertedEvent with true; the other known
                // codes only log. A missing D3G is null and falls to the default case.
                switch(flashInfo)
                {
                    case "wco":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() card inserted and powered-up");
                        NotifyCardInserted(true);
                        break;
                    case "fgs":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() application selection");
                        break;
                    case "tsc":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() PIN code entry start");
                        break;
                    case "tec":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() PIN code entry end");
                        break;
                    case "fsc":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() autorisation start");
                        break;
                    case "fec":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() autorisation end");
                        break;
                    case "ftr":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() transaction record");
                        break;
                    case "wcr":
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatS11Command() remove card");
                        break;
                    default:
                        LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatS11Command() unknown flash info type " + flashInfo);
                        break;
                }

                ret = 0;
            }
            catch(Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                    "TreatS11Command() failed to extract mandatory parameters. Msg=" + ex.Message);
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Extrait le résultat d'une action
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private EFtagDataResult GetResult(string message)
        {
            // Returns -1 when RS is missing, not an integer or out of int range. Any other integer
            // is cast to the enum even if no member has that value; for example, RS 5 gives 5,
            // which callers return as their error code.
            int strResult = -1;
            try
            {
                string resultValue;
                resultValue = GetTagValue("RS", message);
                if(!string.IsNullOrEmpty(resultValue))
                {
                    strResult = Convert.ToInt32(resultValue);
                }
            }
            catch(Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "GetResult() error " + ex.Message);
            }
            return (EFtagDataResult)strResult;
        }

        /// <summary>
        /// Same parse as GetResult but as a plain int, so Autorisation can test the 1 to 10 range
        /// numerically.
        /// </summary>
        private int GetResultInt(string message)
        {
            int strResult = -1;
            try
            {
                string resultValue;
                resultValue = GetTagValue("RS", message);
                if (!string.IsNullOrEmpty(resultValue))
                {
                    strResult = Convert.ToInt32(resultValue);
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "GetResult() error " + ex.Message);
            }
            return strResult;
        }

        /// <summary>
        /// RS result codes from the terminal. Callers return any code other than the two success
        /// values as this positive number, while their own local failures use -1 and -2.
        /// </summary>
        enum EFtagDataResult
        {
            RESULT_OK = 1,
            RESULT_OK_ONLINE = 10,
            RESULT_KO = 11,
            RESULT_KO_AUTHENT = 19,
            RESULT_KO_MUTE_CARD = 20,
            RESULT_KO_INVALID_CARD = 21,
            RESULT_TIME_EXCEEDED = 30,
            RESULT_LAN_FAILURE = 31,
            RESULT_PERIPH_ACCESS = 32,
            RESULT_POS_ABORT = 33,
            RESULT_PERIPH_SYNTAX = 34,
            RESULT_CUSTOMER_CANCEL = 35,
            RESULT_TPV_SYNTAX = 36,
            RESULT_POS_OTHER = 99
        }

        /// <summary>
        /// Analyse un message tag + data et retourne la valeur de data liée au tag
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private string GetTagValue(string tag, string message)
        {
            int pos;
            int posEnd;
            string val = null;
            // The braces around the tag stop a search for D1 from matching D10 or D1E, and only
            // the first occurrence is used. The result is null when the tag is absent.
            pos = message.IndexOf("{" + tag + "}");
            // Skips the opening brace, the tag and the closing brace, and the value runs to the
            // next brace or the end. For example, tag TM80 in "{SV}s4{RS}1{TM80}TM10" gives
            // "TM10", and "{RS}{CD}c0" gives an empty RS.
            if (pos > 0)
            {
                // recherche debut
                message = message.Substring(pos + 2 + tag.Length);
                // recherche fin
                posEnd = message.IndexOf("{");
                if (posEnd < 0)
                {
                    posEnd = message.Length;
                }
                message = message.Substring(0, posEnd);
                val = message;
            }
            return val;
        }

        /// <summary>
        /// Type du ticket
        /// </summary>
        public enum eTypeTicket
        {
            /// <summary>
            /// The only ticket type; every ticket this class raises uses it.
            /// </summary>
            TypeTicketClient = 1,
        }

        /// <summary>
        /// Delegate for TicketEvent
        /// </summary>
        /// <param name="texteTicket">Contenu du ticket récupéré</param>
        public delegate void TicketHandler(eTypeTicket typeTicket, string texteTicket);

        /// <summary>
        /// Event spontané Ticket
        /// </summary>
        public event TicketHandler TicketEvent;

        /// <summary>
        /// Transmet l'évenement Ticket
        /// </summary>
        /// <param name="typeTicket">Type de ticket de paiement</param>
        /// <param name="ticketText">Ticket</param>
        private void NotifyTicket(eTypeTicket typeTicket, string ticketText)
        {
            // For use in Linux
            ticketText = ticketText.Replace("\r\n", "\n");
            // Together with the previous replace, this unifies line endings to CRLF without
            // doubling existing pairs; for example, "a\r\nb\nc" becomes "a\nb\nc" and then
            // "a\r\nb\r\nc".
            ticketText = ticketText.Replace("\n", "\r\n");

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyTicket() type=" + typeTicket.ToString() + " text=" + ticketText);
            // The event is raised synchronously on the calling thread; with no subscriber, the
            // ticket is only logged.
            if (TicketEvent != null)
            {
                TicketEvent(typeTicket, ticketText);
            }
        }

        /// <summary>
        /// Delegate for DisplayMessageEvent
        /// </summary>
        /// <param name="message"></param>
        public delegate void DisplayMessageHandler(string message);

        /// <summary>
        /// Event message affichage sur borne
        /// </summary>
        public event DisplayMessageHandler DisplayMessageEvent;

        /// <summary>
        /// Notification d'un message sur l'affichage de la borne
        /// </summary>
        /// <param name="message"></param>
        private void NotifyMesage(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMessage() text=" + message);
            // Raised only once the last paragraph of a screen arrives, with the whole text built
            // up in m_currentMessageToDisplay.
            if (DisplayMessageEvent != null)
            {
                DisplayMessageEvent(message);
            }
        }

        /// <summary>
        /// Delegate for CardInsertedEvent
        /// </summary>
        /// <param name="inserted"></param>
        public delegate void CardInsertedHandler(bool inserted);

        /// <summary>
        /// Event message card inserté
        /// </summary>
        public event CardInsertedHandler CardInsertedEvent;

        /// <summary>
        /// Notification d'un message carte insérée
        /// </summary>
        /// <param name="inserted"></param>
        private void NotifyCardInserted(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifCardInserted() inserted=" + inserted.ToString());
            // Called only for the s11 "wco" code, always with true.
            if (CardInsertedEvent != null)
            {
                CardInsertedEvent(inserted);
            }
        }
    }
}
