/*
 * Runs a final balance against a terminal and reduces the outcome to one ServiceResponse.
 * StartFinalBalanceFlow first sends a CloseDay service request. Only when that is rejected as
 * ValidationError does it query the terminal status and pick a path from the
 * TerminalStatus/TerminalSubStatus pair: answer directly, run StartFinalBalanceFlowV10 and
 * re-check the status, or fall back to StartFinalBalanceFlowV09. StartFinalBalanceFlowV09 runs a
 * StartMenu exchange itself over two TCP channels. It sends on channel 0, answers each device
 * request on channel 1 by raising the matching display, printer or journal event, and stops when
 * the service response returns on channel 0 or an idle countdown runs out. Several results are
 * built as literal XML text rather than taken from the terminal, so callers read the same
 * OverallResult field either way.
 */
using System;
using System.IO;

using RALSALIA.OPI.Message;

namespace RALSALIA.OPI
{
    /// <summary>
    /// Flow manager.
    /// </summary>
    public partial class FlowManager
    {
        #region StartFinalBalanceFlow

        /// <summary>
        /// Start final balance flow.
        /// </summary>
        /// <param name="WorkstationID">Workstation ID</param>
        /// <param name="LanguageCode">Language code</param>
        /// <param name="PrinterStatus">Printer status</param>
        /// <returns>OPI response</returns>
        public ServiceResponse StartFinalBalanceFlow(string WorkstationID, string LanguageCode, string PrinterStatus)
        {
            // The CloseDay request goes out first, with the fixed arguments "0" and "Extern"
            // passed as they stand.
            ServiceResponse l_ServiceResponse = StartServiceFlow(WorkstationID, ServiceRequestType.CloseDay.ToString(), LanguageCode, "0", PrinterStatus, "Extern");
            // The CloseDay response is handed back untouched unless its OverallResult is
            // ValidationError. Any success, or any other failure, ends the flow here with no
            // status query.
            if (l_ServiceResponse.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
            {
                return(l_ServiceResponse);
            }

            // Holds the OverallResult text written into the replies this method builds; each
            // branch that builds a reply sets it first.
            string l_Result = "Error";

            ServiceResponse l_Status = null;
            bool l_Success = false;
            // Reached only after CloseDay was rejected as ValidationError; this status query
            // decides which final-balance variant applies.
            l_Status = StartGetStatusFlow(WorkstationID, LanguageCode, PrinterStatus);
            // Three outcomes: Success continues with the terminal's status fields, ValidationError
            // routes to the V09 menu flow at the end, and any other result is returned as is.
            if (l_Status.OverallResult == ServiceResponseOverallResult.Success.ToString())
            {
                l_Success = true;
            }
            else if (l_Status.OverallResult == ServiceResponseOverallResult.ValidationError.ToString())
            {
                // Leaving l_Success false sends control to StartFinalBalanceFlowV09 in the final
                // else.
                l_Success = false;
            }
            else
            {
                // Any other OverallResult of the status query goes back unchanged, and no close is
                // attempted.
                return(l_Status);
            }

            if (l_Success == true)
            {
                // This start line is logged only on the status-driven path; the V09 path logs its
                // own start line marked (v9).
                m_EP.WriteEvent(EventPad.EventType.Info, "Final balance started", true, (int)EventPad.Verbosity.Medium);
                // Idle with sub-status Ok or ReprintTicket sends no close action at all; the
                // method answers Activated at once. The comparisons are exact and case-sensitive,
                // so any other spelling falls through to UnknownStatus.
                if ((l_Status.TerminalStatus == "Idle" && l_Status.TerminalSubStatus == "Ok") ||
                    (l_Status.TerminalStatus == "Idle" && l_Status.TerminalSubStatus == "ReprintTicket"))
                {
                    l_Result = "Activated";
                    m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                    // The reply is assembled as XML text with RequestType StartMenu and the
                    // RequestID from GetCurrentRequestID, not taken from the status response.
                    // WorkstationID and l_Result are concatenated into the attributes exactly as
                    // given.
                    return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                      "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                      "</ServiceResponse>\r\n"));
                }
                else if (l_Status.TerminalStatus == "Loggedout" && l_Status.TerminalSubStatus == "Deactivated")
                {
                    ServiceResponse l_ServiceResponse_p;
                    // Loggedout/Deactivated hands the close to StartFinalBalanceFlowV10, and its
                    // OverallResult decides whether the status is queried again.
                    l_ServiceResponse_p = StartFinalBalanceFlowV10(WorkstationID, LanguageCode, PrinterStatus);
                    if (l_ServiceResponse_p.OverallResult == ServiceResponseOverallResult.Success.ToString())
                    {
                        // A second status query after V10 reads the state the terminal ended in.
                        // That state, not V10's own result, picks the reply.
                        l_Status = StartGetStatusFlow(WorkstationID, LanguageCode, PrinterStatus);
                        if (l_Status.OverallResult == ServiceResponseOverallResult.Success.ToString())
                        {
                            // This is the same Idle test as the first check; after a successful
                            // V10 run it is reported as Activated.
                            if ((l_Status.TerminalStatus == "Idle" && l_Status.TerminalSubStatus == "Ok") ||
                                (l_Status.TerminalStatus == "Idle" && l_Status.TerminalSubStatus == "ReprintTicket"))
                            {
                                l_Result = "Activated";
                                m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                                // The reply has the same built shape as the first Activated case,
                                // with the RequestID read again from GetCurrentRequestID.
                                return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                                            "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                                            "</ServiceResponse>\r\n"));
                            }
                            else if (l_Status.TerminalStatus == "Loggedout" && l_Status.TerminalSubStatus == "Deactivated")
                            {
                                // A terminal still logged out after V10 is answered as
                                // Deactivated, a result the first status check never produces.
                                l_Result = "Deactivated";
                                m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                                return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                                            "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                                            "</ServiceResponse>\r\n"));
                            }
                            else if (l_Status.TerminalStatus == "Inoperable" && l_Status.TerminalSubStatus == "DayClosed")
                            {
                                // Unlike the first check, which answers DayClosed with a built
                                // reply, this branch returns the terminal's own status response.
                                return (l_Status);
                            }
                            else
                            {
                                // Any other pair after V10, for example Idle with an unlisted
                                // sub-status, ends as UnknownStatus.
                                l_Result = "UnknownStatus";
                                m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                                return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                                            "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                                            "</ServiceResponse>\r\n"));
                            }
                        }
                        else
                        {
                            // The re-query after V10 did not return Success, so its response is
                            // returned with whatever OverallResult it carried.
                            return (l_Status);
                        }
                    }
                    else
                    {
                        // V10 did not report exactly Success. Its response goes back unchanged,
                        // and no second status query is made.
                        return(l_ServiceResponse_p);
                    }
                }
                else if (l_Status.TerminalStatus == "Inoperable" && l_Status.TerminalSubStatus == "DayClosed")
                {
                    // The day was already closed before anything was sent, so a built reply with
                    // DayClosed is returned.
                    l_Result = "DayClosed";
                    m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                    return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                                "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                                "</ServiceResponse>\r\n"));
                }
                else
                {
                    // This is the fallback for every other status pair on the first check,
                    // including Idle with a sub-status that is neither Ok nor ReprintTicket.
                    l_Result = "UnknownStatus";
                    m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                    return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                                "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                                "</ServiceResponse>\r\n"));
                }
            }
            else
            {
                // Reached only when the status query returned ValidationError; the V09 flow opens
                // its own connection and reports its own result.
                return(StartFinalBalanceFlowV09(WorkstationID, LanguageCode, PrinterStatus));
            }
        }

        /// <summary>
        /// Start final balance flow V09.
        /// </summary>
        /// <param name="WorkstationID">Workstation ID</param>
        /// <param name="LanguageCode">Language code</param>
        /// <param name="PrinterStatus">Printer status</param>
        /// <returns>OPI response</returns>
        private ServiceResponse StartFinalBalanceFlowV09(string WorkstationID, string LanguageCode, string PrinterStatus)
        {
            // Result placed in the final reply. It stays Error when the StartMenu request cannot
            // be sent, and is otherwise replaced by ConnectionError, FlowTimedOut or the
            // OverallResult of the channel-0 response.
            string l_Result = "Error";

            // A new connection object is made for each run using the port pair m_IPPort0b and
            // m_IPPort1b; the finally block below closes it once the exchange is under way.
            TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);

            // The request ID is fetched once and reused in both the outgoing StartMenu request and
            // every reply this method builds, so all of them carry the same RequestID.
            int l_RequestID = GetNextRequestID();

            m_EP.WriteEvent(EventPad.EventType.Info, "Final balance started (v9)", true, (int)EventPad.Verbosity.Medium);

            try
            {
                // Opening the channels is guarded on its own. Any exception here becomes a
                // ConnectionError reply before a request has been sent.
                l_TCPCommunication.InitializeChannels();
            }
            catch
            {
                l_Result = "ConnectionError";
                m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended (v9) - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);
                // This early reply uses the same layout as the final one and the RequestID already
                // drawn above.
                return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                "</ServiceResponse>\r\n"));
            }

            // The StartMenu request takes the same fixed "0" and "Extern" arguments as the
            // CloseDay request in StartFinalBalanceFlow.
            ServiceRequest l_StartRequest = new ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern");

            // Counts the GetMenu device requests answered so far in this run; the count chooses
            // the menu value put into each reply.
            int l_MenuID = 0;
            try
            {
            // If the send returns false, the loop is skipped and nothing is received, so the reply
            // carries the default Error result. The finally block still closes the channels.
            if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_StartRequest.XMLData).Value) == true)
            {
                // The countdown starts from m_TimeOutGetMenu and is reset to m_TimeOut after each
                // received message. m_TimeOutGetMenu therefore bounds the wait before the first
                // data, and m_TimeOut the wait after each later message.
                int l_TimeOut = m_TimeOutGetMenu;
                // The count is decremented before the test. A start value of 5 allows at most four
                // passes without data (4, 3, 2, 1) and leaves l_TimeOut at 0, which the check
                // after the loop reads as a timeout. A start value of 0 makes the count -1 and
                // skips the loop, so no timeout is flagged and the result stays Error.
                while ((--l_TimeOut) > 0)
                {        
                    // Each pass reads whatever arrived on either channel. A zero-length result
                    // skips all handling and only moves the countdown.
                    ByteArray l_ByteArray = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
                    if (l_ByteArray.Length > 0)
                    {
                        // Received data restarts the countdown, so a long run of device requests
                        // does not time out as long as messages keep arriving.
                        l_TimeOut = m_TimeOut;

                        // After the wait, CommunicationStatus says what the bytes are. Only
                        // Channel1RequestReceived and Channel0ResponseReceived act on the data;
                        // the other states are only logged and the loop continues.
                        if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, (int)EventPad.Verbosity.High);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, (int)EventPad.Verbosity.High);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, (int)EventPad.Verbosity.High);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
                        {
                            
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, (int)EventPad.Verbosity.High);

                            // The channel-1 payload is parsed as a device request, and its
                            // OutDeviceTarget selects which event is raised and how the reply is
                            // filled.
                            DeviceRequest l_DeviceRequest = new DeviceRequest(l_ByteArray.Text);

                            m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, (int)EventPad.Verbosity.High);

                            // Every target branch follows the same order. It raises the event,
                            // reads e.Success after the handler returns, builds a DeviceResponse
                            // echoing the request's WorkstationID, RequestID and RequestType, and
                            // sends it on channel 1 before the next wait.
                            if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
                            {
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, (int)EventPad.Verbosity.High);

                                // The args carry the raw XML and the parsed request. Values the
                                // handler sets on e, such as Success and DeviceResponseInBoolean,
                                // are read only after OnCashierDisplay returns.
                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnCashierDisplay(e);

                                // These three stay null unless the command below fills one of
                                // them, so a reply carries at most one of a menu value, a hash or
                                // a confirmation.
                                string l_MenuID_p = null;
                                string l_UnpredictableNumber_p = null;
                                string l_DeviceResponseInput_p = null;

                                // Only the cashier display gets command-specific reply data; every
                                // other target replies with these fields null.
                                if (l_DeviceRequest.Command == "GetMenu")
                                {
                                    // In one run, the 1st, 2nd and 3rd GetMenu reply with 2 and
                                    // the 4th with 3. From the 5th on, l_MenuID is 4, no case
                                    // matches, and the menu value stays null.
                                    if (l_MenuID == 0)
                                    {
                                        l_MenuID_p = "2";
                                        l_MenuID++;
                                    }
                                    else if (l_MenuID == 1)
                                    {
                                        l_MenuID_p = "2";
                                        l_MenuID++;
                                    }
                                    else if (l_MenuID == 2)
                                    {
                                        l_MenuID_p = "2";
                                        l_MenuID++;
                                    }
                                    else if (l_MenuID == 3)
                                    {
                                        l_MenuID_p = "3";
                                        l_MenuID++;
                                    }
                                }
                                else if (l_DeviceRequest.Command == "GetChar")
                                {
                                    // GetChar is answered with a digest, not with typed
                                    // characters: m_MerchantPassword is concatenated with the
                                    // request's UnpredictableNumber, and the result is hashed.
                                    string l_HashString = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;

                                    ByteArray encHashString = new ByteArray(l_HashString);
                                    // SHA-256 over the bytes that ByteArray produces for the
                                    // string always yields 32 bytes.
                                    byte[] l_HashCode = System.Security.Cryptography.SHA256.Create().ComputeHash(encHashString.Value);

                                    string hash = "";
                                    for (int i = 0; i < l_HashCode.Length; i++)
                                    {
                                        // Each byte becomes two uppercase hex digits with any
                                        // leading zero kept, so a byte of 10 adds 0A and the full
                                        // string is 64 characters.
                                        hash += l_HashCode[i].ToString("X2");
                                    }

                                    // The hex digest travels in the UnpredictableNumber field of
                                    // the reply.
                                    l_UnpredictableNumber_p = hash;
                                }
                                else if (l_DeviceRequest.Command == "GetConfirmation")
                                {
                                    // The confirmation comes from the handler through
                                    // e.DeviceResponseInBoolean, read after OnCashierDisplay has
                                    // returned.
                                    bool result = e.DeviceResponseInBoolean;
                                    // The value is lowercased so the reply carries true or false
                                    // rather than the True/False spelling of bool.ToString.
                                    l_DeviceResponseInput_p = result.ToString().ToLower();
                                }

                                DeviceResponse l_DeviceResponse;
                                // e.Success sets all three status fields at once. On failure, the
                                // collected menu value, hash or confirmation is still sent.
                                if (e.Success == true)
                                {
                                    // The cashier display reply echoes both OutDeviceTarget and
                                    // InDeviceTarget from the request.
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          l_DeviceRequest.InDeviceTarget,
                                                                          "Success",
                                                                          l_MenuID_p,
                                                                          l_UnpredictableNumber_p,
                                                                          l_DeviceResponseInput_p);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          l_DeviceRequest.InDeviceTarget,
                                                                          "Failure",
                                                                          l_MenuID_p,
                                                                          l_UnpredictableNumber_p,
                                                                          l_DeviceResponseInput_p);
                                }

                                // The reply goes back on channel 1, where the request came from,
                                // and the loop then waits for the next message.
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
                            {
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, (int)EventPad.Verbosity.High);

                                // Same pattern as the cashier display, except that the handler's
                                // result only sets the status fields; the input target and data
                                // fields are sent as null.
                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnCustomerDisplay(e);

                                DeviceResponse l_DeviceResponse;
                                if (e.Success == true)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }

                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "Printer")
                            {
                                // Printer requests are raised through OnPrinter, and the reply
                                // status follows e.Success after the handler returns.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, (int)EventPad.Verbosity.High);

                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnPrinter(e);

                                DeviceResponse l_DeviceResponse;
                                if (e.Success == true)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }

                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
                            {
                                // Journal printer requests go through OnJournalPrinter, with the
                                // same null-data reply pattern.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, (int)EventPad.Verbosity.High);

                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnJournalPrinter(e);

                                DeviceResponse l_DeviceResponse;
                                if (e.Success == true)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }

                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "E-Journal")
                            {
                                // E-Journal requests go through OnEJournal, with the same
                                // null-data reply pattern.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, (int)EventPad.Verbosity.High);

                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnEJournal(e);

                                DeviceResponse l_DeviceResponse;
                                if (e.Success == true)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }

                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox")
                            {
                                // DeliveryBox requests go through OnDeliveryBox, with the same
                                // null-data reply pattern.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, (int)EventPad.Verbosity.High);

                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnDeliveryBox(e);

                                DeviceResponse l_DeviceResponse;
                                if (e.Success == true)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }

                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                            else
                            {
                                // Targets not listed above still receive a reply built from
                                // e.Success after OnUnknown. This branch logs at Medium verbosity
                                // rather than High.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, (int)EventPad.Verbosity.Medium);

                                FlowManagerEventArgs e = new FlowManagerEventArgs(l_ByteArray.Text, null, null, l_DeviceRequest, false, RALSALIA.OPI.Message.DeviceResponseInputType.None, 0, "", false);
                                OnUnknown(e);

                                DeviceResponse l_DeviceResponse;
                                if (e.Success == true)
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Success",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Success",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }
                                else
                                {
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                                          l_DeviceRequest.RequestID,
                                                                          l_DeviceRequest.RequestType,
                                                                          "Failure",
                                                                          l_DeviceRequest.OutDeviceTarget,
                                                                          "Failure",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null);
                                }

                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }

                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
                        {
                            // Sending the channel-1 reply is only logged and does not end the
                            // loop.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, (int)EventPad.Verbosity.High);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, (int)EventPad.Verbosity.High);

                            // The service response on channel 0 ends the exchange, and its
                            // OverallResult becomes the result of the whole V09 flow.
                            ServiceResponse l_FlowResponse = new ServiceResponse(l_ByteArray.Text);
                            l_Result = l_FlowResponse.OverallResult;

                            // Leaving by break keeps l_TimeOut at the value set when this data
                            // arrived, so the timeout check below does not fire while m_TimeOut is
                            // above zero.
                            break;
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
                        {
                            // An error status is logged but does not stop the loop; only a
                            // channel-0 response or the end of the countdown ends it.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, (int)EventPad.Verbosity.Medium);
                        }
                        else
                        {
                            // Any status not matched above is logged as an error, and the loop
                            // carries on.
                            m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, (int)EventPad.Verbosity.Medium);
                        }
                    }

                    // Logged on every pass, with or without data, so the countdown can be followed
                    // at High verbosity.
                    m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut, true, (int)EventPad.Verbosity.High);

                }

                // Exactly zero means the while condition ended the loop; a break leaves the count
                // positive.
                if (l_TimeOut == 0)
                {
                    m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended (v9) - Flow has timed out", true, (int)EventPad.Verbosity.Medium);
                    l_Result = "FlowTimedOut";
                }
            }

            }
            finally
            {
            // Runs on normal completion and on exceptions, which then propagate to the caller, so
            // the channels opened above are closed in both cases.
            CloseCommunicationChannel(l_TCPCommunication); 
            }

            // Logged after the channels are closed. At this point l_Result is Error, FlowTimedOut
            // or the OverallResult taken from the channel-0 response.
            m_EP.WriteEvent(EventPad.EventType.Info, "Final balance ended (v9) - Result = " + l_Result, true, (int)EventPad.Verbosity.Medium);

            // Built with this run's l_RequestID rather than GetCurrentRequestID, matching the
            // StartMenu request sent on channel 0.
            return (new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                        "</ServiceResponse>\r\n"));
                
        }
        #endregion
    }
}
