/*
 * Runs two terminal flows over a pair of TCP channels. Each flow opens the channels, sends a
 * StartMenu service request on channel 0, then loops reading from both channels, answering each
 * device request on channel 1 after raising the matching display, printer or journal event, until
 * a service response arrives on channel 0 or the wait counter runs out. In both flows the first
 * four GetMenu prompts on the cashier display are answered from a fixed key sequence, and GetChar
 * prompts get a SHA-256 hex digest of the merchant password joined to the request's unpredictable
 * number. The restart flow first tries a direct RestartTerminal service request and falls back to
 * this menu walk only on ValidationError. Apart from that direct result, each flow returns a newly
 * built StartMenu ServiceResponse whose OverallResult is the terminal's result, ConnectionError,
 * FlowTimedOut or Error.
 */
using System;
using System.Web;
using System.IO;
using RALSALIA.OPI;
using RALSALIA.OPI.Message;

namespace RALSALIA.OPI
{
    public partial class FlowManager
    {
        /// <summary>
        /// Runs a menu-driven final balance. It connects, asks the terminal for its menu and steers
        /// through it by answering device prompts itself, then returns a StartMenu ServiceResponse
        /// whose OverallResult carries the outcome. The caller's WorkstationID, LanguageCode and
        /// PrinterStatus go into the outgoing request, and WorkstationID is echoed back in the
        /// returned response.
        /// </summary>
        private ServiceResponse StartFinalBalanceFlowV10(string WorkstationID, string LanguageCode, string PrinterStatus)
        {
            // Counts the GetMenu prompts answered on the cashier display. It is declared at method
            // scope, so it survives across loop passes and picks the next key from the fixed
            // sequence. After four prompts no branch matches it any more, and Key stays null.
            int i = 0;
            // Default outcome. It survives when the channel 0 send fails, or when the loop ends
            // without a channel 0 response and without the counter landing exactly on zero.
            string l_Result = "Error";

            ServiceRequest l_ServiceRequest;
            ServiceResponse l_ServiceResponse;
            DeviceRequest l_DeviceRequest;
            // Starts as null because it is only assigned inside the device request branches below.
            DeviceResponse l_DeviceResponse = null;
            ByteArray l_Channel0Response;
            FlowManagerEventArgs l_EventArgs;

            // One connection object per call, built from the shared address, the two ports and the
            // event log; the finally block further down closes it.
            TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);

            // Taken before connecting, so even the ConnectionError response carries a request ID.
            int l_RequestID = this.GetNextRequestID();

            try
            {
                // Any exception thrown while opening the channels is caught below and turned into
                // a ConnectionError result.
                l_TCPCommunication.InitializeChannels();
            }
            catch (Exception e)
            {
                // This return comes before the try/finally that calls CloseCommunicationChannel,
                // so that call is not made on this path; only the result is logged, not the
                // exception itself.
                l_Result = "ConnectionError";
                this.m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, 2);
                // Same XML shape as the final return: the caller's WorkstationID, the new request
                // ID, RequestType fixed to StartMenu and the result text.
                return new ServiceResponse(@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ServiceResponse WorkstationID=""" + WorkstationID + @""" RequestID=""" + l_RequestID
                + @""" RequestType=""StartMenu"" OverallResult=""" + l_Result
                + @""" xmlns=""http://www.nrf-arts.org/IXRetail/namespace"">
</ServiceResponse>
");
            }

            // Positional arguments to ServiceRequest are workstation, request ID as text, request
            // type StartMenu, language code, "0", printer status and "Extern". Its XMLData is what
            // goes out on channel 0.
            l_ServiceRequest = new ServiceRequest(WorkstationID,
                      l_RequestID.ToString(),
                      "StartMenu",
                      LanguageCode,
                      "0",
                      PrinterStatus,
                      "Extern");

            try
            {
            // When this send returns false, the loop is skipped entirely and l_Result stays Error;
            // the finally block still closes the channels.
            if (l_TCPCommunication.SendDataToChannel0((new ByteArray(l_ServiceRequest.XMLData)).Value))
            {
                // Wait budget, counted in passes of WaitDataFromChannels. Because of the
                // pre-decrement below, a start value of 3 allows two passes (count 2, then 1)
                // before the count hits 0 and the loop ends; a start of 1 allows none.
                int l_TimeOut = m_TimeOutGetMenu;
                // The loop ends either by the break on a channel 0 response or when the
                // decremented count reaches zero. A start value of 0 or less makes the count
                // negative at once, skips the loop and leaves the result at Error rather than
                // FlowTimedOut.
                while ((l_TimeOut -= 1) > 0)
                {
                    // Waits in WaitDataFromChannels for the next data from either channel. An
                    // empty result costs one unit of the budget and is otherwise ignored.
                    l_Channel0Response = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
                    if (l_Channel0Response.Length > 0)
                    {
                        // Any data resets the budget, to m_TimeOut rather than the initial
                        // m_TimeOutGetMenu. A timeout then needs m_TimeOut - 1 empty passes in a
                        // row after the last data: with m_TimeOut = 3, the count goes 2, 1, 0.
                        l_TimeOut = m_TimeOut;

                        // The status read after the wait decides how the received bytes are
                        // treated. This first test compares the enum values as integers, which
                        // matches the direct enum comparisons used for the other states.
                        if ( Convert.ToInt32(l_TCPCommunication.CommunicationStatus) ==
                            Convert.ToInt32(TCPCommunication.TCPCommunicationStatus.Idle))
                        {
                            // Idle, ChannelsReady, Channel0RequestSent and Channel1ResponseSent
                            // carry nothing to act on here, so they are only logged and the loop
                            // keeps waiting.
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                                    TCPCommunication.TCPCommunicationStatus.ChannelsReady)
                        {
                            //TCPCommunicationStatus.ChannelsReady
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                            TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                         TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
                        {
                            //TCPCommunicationStatus.Channel1RequestReceived
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);
                            // In this state the data is a device request. It is parsed into a
                            // DeviceRequest whose OutDeviceTarget picks one of the branches below.
                            // Each branch ends by sending exactly one DeviceResponse back on
                            // channel 1.
                            l_DeviceRequest = new DeviceRequest(l_Channel0Response.Text);

                            this.m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

                            //(DeviceRequest requests) POS device output
                            //OutDeviceTarget: CashierDisplay (V3.11)
                            if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
                            {
                                // Only this branch fills InDeviceTarget and the Key, Characters
                                // and Confirmation values in its response; every other target
                                // sends nulls for them.
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);
                                //---CashierDisplay
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // The handler receives the raw request text and the parsed request
                                // through l_EventArgs. Success and DeviceResponseInBoolean are
                                // read from that same object after the handler returns, so
                                // whatever the handler leaves there shapes the reply.
                                this.OnCashierDisplay(l_EventArgs);

                                // Only the value that matches the command is set; the other two
                                // stay null in the response.
                                string Key = null;
                                string Characters = null;
                                string Confirmation = null;

                                // Menu choices come from a fixed sequence indexed by i, not from
                                // the handler: 2 for the first prompt, 2 for the second, 1 for the
                                // third and 2 for the fourth. A fifth GetMenu is answered with a
                                // null Key.
                                if (l_DeviceRequest.Command == "GetMenu"){
                                    if (i == 0)
                                    {
                                        Key = "2";
                                        i += 1;
                                    }
                                    else if (i == 1)
                                    {
                                        Key = "2";
                                        i += 1;
                                    }
                                    else if (i == 2)
                                    {
                                        Key = "1";
                                        i += 1;
                                    }
                                    else if (i == 3)
                                    {
                                        Key = "2";
                                        i += 1;
                                    }
                                }
                                else if (l_DeviceRequest.Command == "GetChar")
                                {
                                    // The GetChar answer is computed, not typed: the merchant
                                    // password and the request's UnpredictableNumber are joined,
                                    // hashed with SHA-256 and sent as hex, so the answer changes
                                    // with each unpredictable number.
                                    string l_StringToHash = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;
                                    // ByteArray turns the joined string into the bytes that are
                                    // hashed, so its text encoding determines the digest.
                                    ByteArray textBytes = new ByteArray(l_StringToHash);
                                    byte[] inArray = System.Security.Cryptography.SHA256.Create().ComputeHash(textBytes.Value);
                                    string shaString = "";
                                    // Each of the 32 digest bytes becomes two uppercase hex digits
                                    // through X2; for example, byte 10 becomes "0A". The result is
                                    // a 64-character string.
                                    for (int j = 0; j < inArray.Length; j++)
                                        shaString += inArray[j].ToString("X2");
                                    Characters = shaString;
                                }
                                else if (l_DeviceRequest.Command == "GetConfirmation")
                                {
                                    // The confirmation comes from the handler's boolean:
                                    // bool.ToString gives True or False, which is lowered to
                                    // "true" or "false".
                                    bool ConfirmationBool = l_EventArgs.DeviceResponseInBoolean;
                                    Confirmation = ConfirmationBool.ToString().ToLower();
                                }

                                // Success or Failure is applied to the request, output and input
                                // result fields together. Key, Characters and Confirmation are
                                // sent in both cases.
                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                        l_DeviceRequest.InDeviceTarget, "Success", Key, Characters, Confirmation);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                        l_DeviceRequest.InDeviceTarget, "Failure", Key, Characters, Confirmation);
                                }
                                // The send result is not checked; the loop goes on waiting either
                                // way.
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            //OutDeviceTarget: CustomerDisplay (V3.11)
                            else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
                            {
                                // Every non-cashier target follows the same pattern: raise the
                                // matching event, then reply with the output result only and nulls
                                // for the input device and values.
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);
                                //---CustomerDisplay
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // The reply's result is Success only when l_EventArgs.Success is
                                // true after OnCustomerDisplay returns.
                                OnCustomerDisplay(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            //OutDeviceTarget: Printer (V3.11)
                            else if (l_DeviceRequest.OutDeviceTarget == "Printer")
                            {
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);
                                //---Printer
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // Printer requests go to OnPrinter; the reply reflects whatever
                                // Success that handler leaves on l_EventArgs.
                                OnPrinter(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            //OutDeviceTarget: JournalPrinter (V3.11)
                            else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
                            {
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);
                                //---JournalPrinter
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // JournalPrinter requests raise OnJournalPrinter, which is a
                                // separate event from OnPrinter.
                                OnJournalPrinter(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            //OutDeviceTarget: E-Journal (V3.13)
                            else if (l_DeviceRequest.OutDeviceTarget == "E-Journal")
                            {
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);
                                //---E-Journal
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // The target string contains a hyphen, while the event it raises
                                // is OnEJournal.
                                OnEJournal(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            //OutDeviceTarget: DeliveryBox (V3.13)
                            else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox")
                            {
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);
                                //---DeliveryBox
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // DeliveryBox requests raise OnDeliveryBox and are answered in the
                                // same output-only form.
                                OnDeliveryBox(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            //UNKNOWN
                            else
                            {
                                // Any OutDeviceTarget not matched above is logged, passed to
                                // OnUnknown and still answered, with that target echoed back in
                                // the response.
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);
                                //---Unknown
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                this.OnUnknown(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                        null, null, null, null, null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                        null, null, null, null, null);
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                                                TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
                        {
                            //TCPCommunicationStatus.Channel1ResponseSent
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                       TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
                        {
                            //TCPCommunicationStatus.Channel0ResponseReceived
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);
                            // Channel 0 data in this state is the terminal's ServiceResponse to
                            // the StartMenu request. Only its OverallResult is kept, and the loop
                            // ends here.
                            l_ServiceResponse = new ServiceResponse(l_Channel0Response.Text);
                            l_Result = l_ServiceResponse.OverallResult;
                            // l_TimeOut was set to m_TimeOut on this same pass, so the timeout
                            // test below does not fire after this break unless m_TimeOut is 0.
                            break;
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
                        {
                            //TCPCommunicationStatus.Error
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
                        }
                        else
                        {
                            // An Error status, or any status not listed above, is logged and the
                            // loop keeps waiting; because data was received, such passes still
                            // reset the budget.
                            this.m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
                        }
                    }
                    // Logged on every pass, empty ones included, so the log shows the budget
                    // counting down.
                    this.m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);
                }
                // Zero is reached when the loop runs out of passes without a channel 0 response;
                // the negative count left by a non-positive start value does not match here.
                if (l_TimeOut == 0)
                {
                    this.m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Flow has timed out", true, 2);
                    l_Result = "FlowTimedOut";
                }
            }
            }
            finally
            {
            // Runs whether the loop finished, broke or threw, so CloseCommunicationChannel is
            // called on every path past the connection step. An exception inside the try still
            // reaches the caller after this runs, and no result response is built for it.
            CloseCommunicationChannel(l_TCPCommunication);
            }
            this.m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, 2);
            // The returned response is rebuilt here rather than passing on the terminal's own
            // ServiceResponse. The caller sees only WorkstationID, the local request ID, StartMenu
            // and the result text, and l_Result is inserted as it is.
            return new ServiceResponse(@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ServiceResponse WorkstationID=""" + WorkstationID + @""" RequestID=""" + l_RequestID
                + @""" RequestType=""StartMenu"" OverallResult=""" + l_Result
                + @""" xmlns=""http://www.nrf-arts.org/IXRetail/namespace"">
</ServiceResponse>
");
        }

        /// <summary>
        /// Converts the language and printer status enums to their member names and delegates to
        /// the string overload.
        /// </summary>
        public ServiceResponse StartRestartTerminalFlow(string WorkstationID, LanguageCode LanguageCode, PrinterStatus PrinterStatus)
        {
            return StartRestartTerminalFlow(WorkstationID, LanguageCode.ToString(), PrinterStatus.ToString());
        }

        /// <summary>
        /// Restarts the terminal in two stages. It first sends a direct RestartTerminal service
        /// request through StartServiceFlow. Only if that comes back as ValidationError does it run
        /// the same menu walk as the final balance, with a different last key.
        /// </summary>
        public ServiceResponse StartRestartTerminalFlow(string WorkstationID, string LanguageCode, string PrinterStatus)
        {
            // The request type is passed as the enum member name, with the same "0" and "Extern"
            // arguments that the menu request below uses.
            ServiceResponse svr = StartServiceFlow(WorkstationID,
                ServiceRequestType.RestartTerminal.ToString(),
                LanguageCode,
                "0",
                PrinterStatus,
                "Extern");

            // Any result other than ValidationError, success and failure alike, goes back to the
            // caller unchanged, and no menu walk happens.
            if (svr.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
            {
                return svr;
            }

            // Default outcome. It is kept when the channel 0 send fails, or when the loop ends
            // neither by a channel 0 response nor by the count reaching exactly zero.
            string l_Result = "Error";

            ServiceResponse l_ServiceResponse;
            ServiceRequest l_ServiceRequest;

            DeviceRequest l_DeviceRequest;
            DeviceResponse l_DeviceResponse=null;

            ByteArray l_Channel0Response;
            FlowManagerEventArgs l_EventArgs;

            // A new connection for the menu walk; the finally block below closes it.
            TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);

            // Obtained before connecting, so a ConnectionError response still carries an ID.
            int l_RequestID = this.GetNextRequestID();
            this.m_EP.WriteEvent(EventPad.EventType.Info, "Restart terminal started", true, 2);

            try
            {
                l_TCPCommunication.InitializeChannels();
            }
            catch (Exception ex)
            {
                // As in the final balance flow, this return comes before the try/finally, so
                // CloseCommunicationChannel is not called here and the exception is not logged.
                l_Result = "ConnectionError";
                this.m_EP.WriteEvent(EventPad.EventType.Info, "Restart terminal ended - Result = " + l_Result, true, 2);
                // Responses from this fallback report RequestType StartMenu, not RestartTerminal,
                // matching the request that is sent below.
                return new ServiceResponse(@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ServiceResponse WorkstationID=""" + WorkstationID + @""" RequestID=""" + l_RequestID
                + @""" RequestType=""StartMenu"" OverallResult=""" + l_Result
                + @""" xmlns=""http://www.nrf-arts.org/IXRetail/namespace"">
</ServiceResponse>
");
            }

            // The fallback sends a StartMenu request rather than RestartTerminal, so the outcome
            // depends on the fixed key sequence answered below.
            l_ServiceRequest = new ServiceRequest
                (WorkstationID,
                l_RequestID.ToString(),
                "StartMenu",
                LanguageCode,
                "0",
                PrinterStatus,
                "Extern");

            // Counts GetMenu prompts, as i does in the final balance flow. It is declared outside
            // the loop so the position in the sequence persists across passes.
            int cont = 0;

            try
            {
            // A false send skips the loop and keeps the result at Error; the finally block still
            // runs.
            if (l_TCPCommunication.SendDataToChannel0((new ByteArray(l_ServiceRequest.XMLData)).Value))
            {
                // Same budget rule as the final balance flow: it starts at m_TimeOutGetMenu, loses
                // one unit per empty pass and is reset to m_TimeOut on data. A start of 3 allows
                // two empty passes.
                int l_TimeOut = m_TimeOutGetMenu;
                while ((l_TimeOut -= 1) > 0)
                {
                    // Either channel may supply the data; the status checked below tells which one
                    // did.
                    l_Channel0Response = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
                    if (l_Channel0Response.Length > 0)
                    {
                        // Reset on every non-empty read, whatever the status turns out to be.
                        l_TimeOut = m_TimeOut;

                        // Integer comparison of the enum, with the same effect as the direct
                        // comparisons below.
                        if (Convert.ToInt32(l_TCPCommunication.CommunicationStatus) ==
                            Convert.ToInt32(TCPCommunication.TCPCommunicationStatus.Idle))
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == 
                                    TCPCommunication.TCPCommunicationStatus.ChannelsReady)
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                            TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
                            //TCPCommunicationStatus.Channel0RequestSent
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus ==
                            TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
                            //TCPCommunicationStatus.Channel1RequestReceived
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);
                            // Parsed from the channel 1 request text; each branch below sends
                            // exactly one reply on channel 1.
                            l_DeviceRequest = new DeviceRequest(l_Channel0Response.Text);
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

                            if (l_DeviceRequest.OutDeviceTarget=="CashierDisplay")
                            //OutDeviceTarget: CashierDisplay (V3.11)
                            //(DeviceRequest requests) POS device output
                            {
                                // Only the cashier display reply carries the input device and the
                                // Key, Characters and Confirmation values.
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);
                                //---CashierDisplay
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // Success and DeviceResponseInBoolean are read back from
                                // l_EventArgs after this handler returns.
                                this.OnCashierDisplay(l_EventArgs);
                                
                                string Key = null;
                                string Characters = null;
                                string Confirmation = null;

                                // The sequence is 2, 2, 1, then 6; only the fourth key differs
                                // from the final balance flow. Later GetMenu prompts are answered
                                // with a null Key.
                                if (l_DeviceRequest.Command == "GetMenu")
                                {
                                    if (cont == 0)
                                    {
                                        Key = "2";
                                        cont += 1;
                                    }
                                    else if (cont == 1)
                                    {
                                        Key = "2";
                                        cont += 1;
                                    }
                                    else if (cont == 2)
                                    {
                                        Key = "1";
                                        cont += 1;
                                    }
                                    else if (cont == 3)
                                    {
                                        Key = "6";
                                        cont += 1;
                                    }
                                }
                                else if (l_DeviceRequest.Command == "GetChar")
                                {
                                    // Same derivation as in the final balance flow: SHA-256 over
                                    // the merchant password joined to UnpredictableNumber, so the
                                    // answer changes with each unpredictable number.
                                    string l_StringToHash = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;
                                    ByteArray textBytes = new ByteArray(l_StringToHash);
                                    byte[] inArray = System.Security.Cryptography.SHA256.Create().ComputeHash(textBytes.Value);
                                    string shaString = "";
                                    // Two uppercase hex digits per byte, giving 64 characters for
                                    // the 32-byte digest.
                                    for (int i = 0; i < inArray.Length; i++)
                                        shaString += inArray[i].ToString("X2");                                    
                                    Characters = shaString;
                                }
                                else if (l_DeviceRequest.Command == "GetConfirmation")
                                {
                                    // The handler's boolean becomes "true" or "false".
                                    bool ConfirmationBool = l_EventArgs.DeviceResponseInBoolean;
                                    Confirmation = ConfirmationBool.ToString().ToLower();
                                }

                                // One flag sets all three result fields; the input values are sent
                                // whether the outcome is Success or Failure.
                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                        l_DeviceRequest.InDeviceTarget, "Success", Key, Characters, Confirmation);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                        l_DeviceRequest.InDeviceTarget, "Failure", Key, Characters, Confirmation);
                                }
                                // The send result is not checked, and the loop keeps waiting.
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay") {
                            //OutDeviceTarget: CustomerDisplay (V3.11)
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);
                                //---CustomerDisplay
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // The output-only reply reflects Success as left by
                                // OnCustomerDisplay.
                                OnCustomerDisplay(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "Printer") {
                            //OutDeviceTarget: Printer (V3.11)
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);
                                //---Printer
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // Printer requests raise OnPrinter and get a reply with nulls for
                                // the input fields.
                                OnPrinter(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter") {
                            //OutDeviceTarget: JournalPrinter (V3.11)
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);
                                //---JournalPrinter
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // OnJournalPrinter is raised separately from OnPrinter.
                                OnJournalPrinter(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "E-Journal") {
                            //OutDeviceTarget: E-Journal (V3.13)
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);
                                //---E-Journal
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // The "E-Journal" target maps to the OnEJournal event.
                                OnEJournal(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox") {
                            //OutDeviceTarget: DeliveryBox (V3.13)
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);
                                //---DeliveryBox
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // DeliveryBox requests are answered in the same output-only form.
                                OnDeliveryBox(l_EventArgs);

                                if (l_EventArgs.Success)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                    null, null, null, null, null
                                    );
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                    l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                    "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                    null, null, null, null, null
                                    );
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                            else //UNKNOWN
                            {
                                this.m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);
                                //---Unknown
                                l_EventArgs = new FlowManagerEventArgs(l_Channel0Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                // Unmatched targets still get a reply that echoes their
                                // OutDeviceTarget, so every device request is answered.
                                this.OnUnknown(l_EventArgs);

                                if (l_EventArgs.Success) {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success",
                                        null, null, null, null, null);
                                }
                                else {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                        l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure",
                                        null, null, null, null, null);
                                }
                                l_TCPCommunication.SendDataToChannel1((new ByteArray(l_DeviceResponse.XMLData)).Value);
                            }
                        }
                        else if (l_TCPCommunication.CommunicationStatus == 
                                    TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
                            //TCPCommunicationStatus.Channel1ResponseSent
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == 
                                    TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
                            //TCPCommunicationStatus.Channel0ResponseReceived
                        {
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);
                            // Only the terminal's OverallResult is kept from this response; the
                            // rest of it is not passed to the caller.
                            l_ServiceResponse = new ServiceResponse(l_Channel0Response.Text);
                            l_Result = l_ServiceResponse.OverallResult;
                            // l_TimeOut holds m_TimeOut here, so the timeout test below skips
                            // unless m_TimeOut is 0.
                            break;
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error) {
                            //TCPCommunicationStatus.Error
                            this.m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
                        }
                        else {
                            // Error and unlisted states are only logged, and the loop goes on with
                            // a refreshed budget.
                            this.m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
                        }
                    }
                    // Logged on every pass, so the countdown is visible in the log.
                    this.m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);
                }
                // Zero marks a budget that ran out without a channel 0 response.
                if (l_TimeOut == 0)
                {
                    this.m_EP.WriteEvent(EventPad.EventType.Info, "Restart terminal ended - Flow has timed out", true, 2);
                    l_Result = "FlowTimedOut";
                }

            }
            }
            finally
            {
            // Closes the menu-walk connection whether the loop ended, broke or threw; an exception
            // still reaches the caller afterwards.
            CloseCommunicationChannel(l_TCPCommunication);
            }
            this.m_EP.WriteEvent(EventPad.EventType.Info, "Restart terminal ended - Result = " + l_Result, true, 2);
            // Built locally, like the final balance result, carrying the caller's WorkstationID,
            // the local request ID, StartMenu and l_Result.
            return new ServiceResponse(@"<?xml version=""1.0"" encoding=""UTF-8""?>
<ServiceResponse WorkstationID=""" + WorkstationID + @""" RequestID=""" + l_RequestID
                + @""" RequestType=""StartMenu"" OverallResult=""" + l_Result
                + @""" xmlns=""http://www.nrf-arts.org/IXRetail/namespace"">
</ServiceResponse>
");
        }

        /// <summary>
        /// Converts the language and printer status enums to their member names and delegates to
        /// the string overload of StartContactTMSFlow.
        /// </summary>
        public ServiceResponse StartContactTMSFlow(string WorkstationID, LanguageCode LanguageCode, PrinterStatus PrinterStatus)
        {
            return StartContactTMSFlow(WorkstationID, LanguageCode.ToString(),
                PrinterStatus.ToString());
        }
    }
}
