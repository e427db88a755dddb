/*
 * Runs two scripted terminal sessions over a two-channel TCP link and turns each one into a
 * ServiceResponse. Each flow first gets a verdict from StartServiceFlow, opens a new
 * TCPCommunication, sends one StartMenu ServiceRequest on channel 0, and then loops over packages
 * arriving on either channel. Device requests that arrive on channel 1 go to the matching On...
 * event hook and are answered on channel 1. The first package seen with status
 * Channel0ResponseReceived ends the loop and supplies the OverallResult. Cashier-display menu
 * prompts are answered from a fixed per-flow list of menu entries, and character prompts with a
 * SHA-256 hex digest of m_MerchantPassword plus the request's UnpredictableNumber. Both flows take
 * their request ID from the shared counter m_RequestID and close the channel in a finally block
 * once the send step is reached.
 */
using RALSALIA.OPI.Message;
using System;
using System.Text;

namespace RALSALIA.OPI
{
    public partial class FlowManager
    {
        /// <summary>
        /// Contact TMS flow. It either returns the StartServiceFlow response unchanged or builds a
        /// new StartMenu ServiceResponse. That response's OverallResult is "ConnectionError" when
        /// channel setup throws, the OverallResult of the channel 0 reply, "FlowTimedOut" when the
        /// wait counter ends at exactly 0, or "Error" when the channel 0 send returns false or the
        /// loop ends without a reply. The fixed values "0" and "Extern" go into both the validation
        /// call and the ServiceRequest. Exceptions thrown inside the send/receive loop are not
        /// caught here; they reach the caller after the finally block has run.
        /// </summary>
        public ServiceResponse StartContactTMSFlow(string WorkstationID, string LanguageCode, string PrinterStatus)
        {
            // Validate Start GUI request to see if there a printer error
            ServiceResponse l_ServiceResponse = StartServiceFlow(WorkstationID, ServiceRequestType.ContactTMS.ToString(),
                LanguageCode, "0", PrinterStatus, "Extern");
            // Validation error
            if (l_ServiceResponse.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
            {
                // Return validation error (e.g. an attached printer is not working)
                return l_ServiceResponse;
            }

            // Initialize result
            string l_Result = "Error";

            // Create Start GUI object
            ServiceRequest l_ServiceRequest;
            // Create Start GUI response object
            ServiceResponse l_ServiceResponse1 = null;
            // Create device request object
            DeviceRequest l_DeviceRequest;
            // Create device response object
            DeviceResponse l_DeviceResponse = null;

            // Declare the byte array package that can contain channel 0 and channel 1 data
            ByteArray l_Package;

            // Create a new TCP/IP communication
            TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);
            // Get next request ID for flow
            int l_RequestID = GetNextRequestID();
            // Written after the request ID is drawn, so an ID is used up even when channel setup
            // fails in the next step.
            m_EP.WriteEvent(EventPad.EventType.Info, "Contact TMS started", true, 2);

            // InitializeChannels has its own try so that any exception from it becomes a
            // ConnectionError response carrying the ID drawn above. This early return happens
            // before the try/finally further down, so the rest of the flow only runs after setup
            // has succeeded.
            try
            {
                // Start initializing channels 
                l_TCPCommunication.InitializeChannels();
            }
            catch
            {
                // Connection error exception

                // Set Start GUI result
                l_Result = "ConnectionError";

                // Write Trace
                m_EP.WriteEvent(EventPad.EventType.Info, "Contact TMS ended - Result = " + l_Result, true, 2);

                // Return Not OK Start GUI response with connection error
                return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                           "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID +
                                           "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result +
                                           "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                           "</ServiceResponse>\r\n");
            }


            // Create Start GUI request
            l_ServiceRequest = new ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern");

            // Counts the GetMenu commands for the cashier display answered so far in this call and
            // selects the next scripted menu entry. It is a local, so every run of the flow starts
            // the script again at step 0.
            int l_TestStep = 0;

            // First call method Send data to channel 0 (all dependencies are included in this call)
            try
            {
            // The request's XMLData is wrapped in a ByteArray and its Value is written to channel
            // 0. If this returns false, the whole wait loop is skipped, l_Result stays "Error",
            // and only the finally block and the final response remain.
            if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value))
            {
                // Set time out object to avoid infinite loop
                int l_TimeOut = m_TimeOutGetMenu;
                // The pre-decrement runs before every test. A start value of 3 gives passes with 2
                // and 1, then the loop exits with l_TimeOut at 0. A start of 1 exits at once with
                // 0 and is reported as a timeout. A start of 0 or less leaves the value negative,
                // the timeout check below does not match, and the result stays "Error". Each
                // non-empty package resets the counter to m_TimeOut, so m_TimeOutGetMenu only
                // limits the passes before the first package arrives.
                while (--l_TimeOut > 0)
                {
                    //  Get data from channel 0 or 1
                    l_Package = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
                    // Process data if anything is waiting
                    if (l_Package.Length > 0)
                    {
                        // Reset time out object
                        l_TimeOut = m_TimeOut;
                        // CommunicationStatus is read as it stands after WaitDataFromChannels
                        // returned this package. Only Channel1RequestReceived and
                        // Channel0ResponseReceived use the data; every other status is logged and
                        // the loop keeps waiting with the counter already reset. An empty package
                        // skips this whole chain and only counts down.
                        if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
                        {
                            // Trace only. The package is dropped, but the counter has already been
                            // reset by it.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady)
                        {
                            // Trace only. The data is not read.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
                        {
                            // Trace only. The flow keeps waiting for a channel 1 request or the
                            // channel 0 reply.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
                        {
                            // Channel 1 data received, make device response
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

                            // Create device request object from received data
                            l_DeviceRequest = new DeviceRequest(l_Package.Text);

                            // Log device RequestID 
                            m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

                            // Dispatch uses an exact, case-sensitive match on OutDeviceTarget.
                            // Each of the six named targets and the fallback builds its own event
                            // args, raises its own hook and sends exactly one DeviceResponse on
                            // channel 1. That response echoes the request's WorkstationID,
                            // RequestID and RequestType.
                            if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
                            {
                                // Handle Cashier Display

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);

                                // The args carry the raw package text and the parsed
                                // DeviceRequest. The card and service response slots are null
                                // because this flow has neither. The handler may change these
                                // args; Success is read from them afterwards.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);

                                // Raised before the scripted answers below are worked out, so the
                                // handler sees the request but not the menu entry or digest this
                                // method will send. The handler can affect Success and, for
                                // GetConfirmation, DeviceResponseInBoolean.
                                OnCashierDisplay(l_FlowManagerEventArgs);

                                // Stays null unless the command is GetMenu. It also stays null
                                // once the four-step menu script is used up. A null value is
                                // passed to DeviceResponse as it is.
                                string l_DeviceResponseInEnum = null;
                                // Set only for GetChar, to the 64-character hex digest.
                                string l_DeviceResponseInChar = null;
                                // Set only for GetConfirmation, from the handler's args.
                                string l_DeviceResponseInBoolean = null;

                                // Commands are matched exactly. Any other command is answered with
                                // all three input values null, and its result is still taken from
                                // Success.
                                if (l_DeviceRequest.Command == "GetMenu")
                                {
                                    // Received Get Menu Command

                                    if (l_TestStep == 0)
                                    {
                                        // First Test Step answers menu entry 2
                                        l_DeviceResponseInEnum = "2";
                                        // Advancing after each answer walks the script 2, 2, 1, 3
                                        // across successive GetMenu requests. A fifth GetMenu
                                        // finds l_TestStep at 4, matches no branch and is answered
                                        // with a null menu entry.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 1)
                                    {
                                        // Second Test Step answers menu entry 2
                                        l_DeviceResponseInEnum = "2";
                                        // Second GetMenu of this call; the script moves to step 2.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 2)
                                    {
                                        // Third Test Step answers menu entry 1
                                        l_DeviceResponseInEnum = "1";
                                        // Third GetMenu; the script moves to step 3.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 3)
                                    {
                                        // Fourth Test Step answers menu entry 3
                                        l_DeviceResponseInEnum = "3";
                                        // Fourth and last scripted answer. From here l_TestStep
                                        // stays at 4 for the rest of the call.
                                        l_TestStep++;
                                    }
                                }
                                else if (l_DeviceRequest.Command == "GetChar")
                                {
                                    // Received Get Character Command

                                    // Calculate Hash with password and UnpredictableNumber
                                    var l_MerchantPassword = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;
                                    // The password and the request's UnpredictableNumber are
                                    // joined with no separator, and ByteArray turns the text into
                                    // bytes. The digest therefore depends on the byte conversion
                                    // ByteArray uses.
                                    var l_PasswordBytes = new ByteArray(l_MerchantPassword);
                                    // A new SHA256 instance is created for each GetChar request.
                                    var sha256 = System.Security.Cryptography.SHA256.Create();
                                    // The whole byte array is hashed in one call, giving a 32-byte
                                    // digest.
                                    var hash = sha256.ComputeHash(l_PasswordBytes.Value);
                                    // Collects the hex text of the digest, two characters per
                                    // byte.
                                    StringBuilder sb = new StringBuilder();
                                    // Convert byte array to a string   
                                    for (int i = 0; i < hash.Length; i++)
                                    {
                                        // "X2" writes each byte as two uppercase hex digits with a
                                        // leading zero. For example, 10 becomes "0A" and 255
                                        // becomes "FF", so 32 bytes always give 64 characters.
                                        sb.Append(hash[i].ToString("X2"));
                                    }
                                    // Sent as the character input of the device response below.
                                    l_DeviceResponseInChar = sb.ToString();
                                }
                                else if (l_DeviceRequest.Command == "GetConfirmation")
                                {
                                    // Received Get Confirmation Command
                                    l_DeviceResponseInBoolean = l_FlowManagerEventArgs.DeviceResponseInBoolean.ToString().ToLower();
                                }

                                // Success, as the handler left it, decides whether all three
                                // result fields read "Success" or "Failure". The input values
                                // worked out above are sent in both cases, so a failure response
                                // can still carry a menu entry or digest. Only the cashier display
                                // branch uses the longer constructor with InDeviceTarget and the
                                // three input values.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success", l_DeviceRequest.InDeviceTarget, "Success",
                                        l_DeviceResponseInEnum, l_DeviceResponseInChar, l_DeviceResponseInBoolean);
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure", l_DeviceRequest.InDeviceTarget, "Failure",
                                        l_DeviceResponseInEnum, l_DeviceResponseInChar, l_DeviceResponseInBoolean);
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
                            {
                                // Handle Customer Display

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);

                                // Built like the cashier display args. Customer display requests
                                // get no input values, so the response below uses the shorter
                                // constructor without InDeviceTarget.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);

                                // After this hook returns, its Success value alone chooses the
                                // response result.
                                OnCustomerDisplay(l_FlowManagerEventArgs);

                                // The overall result and the output-device result are both set
                                // from Success.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "Printer")
                            {
                                // Handle Printer

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);

                                // Printer requests follow the same pattern: the hook runs, then a
                                // response with two results is sent on channel 1.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);

                                // This method does not read the print data itself; only the hook
                                // sees it, through the args.
                                OnPrinter(l_FlowManagerEventArgs);
                                // Success picks between the "Success" and "Failure" forms of the
                                // short response.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
                            {
                                // Handle Journal Printer

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);

                                // Journal printer requests follow the printer pattern with their
                                // own hook.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None,
                                                                                                        0m, "", false);
                                // The hook's Success value is the only input to the response
                                // below.
                                OnJournalPrinter(l_FlowManagerEventArgs);

                                // Both result fields are set from the same flag.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "E-Journal")
                            {
                                // Handle E-Journal
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);

                                // E-Journal requests follow the same pattern with their own args
                                // instance.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None,
                                    0m, "", false);
                                // The handler is raised before any response exists, so it cannot
                                // see or change the response object.
                                OnEJournal(l_FlowManagerEventArgs);

                                // A false Success sends "Failure" in both result fields.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox")
                            {
                                // Handle Delivery Box
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);

                                // Delivery box requests follow the same pattern.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None,
                                    0m, "", false);


                                // The hook runs before the response is built; its Success value
                                // picks the result.
                                OnDeliveryBox(l_FlowManagerEventArgs);
                                // The response is always sent, whichever way this test goes.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else
                            {
                                // Any other target lands here, including a null or differently
                                // cased one. It is logged with the same last argument as the start
                                // and end traces.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

                                // Same args as the named targets. The handler can still inspect
                                // the raw text and the parsed request.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);
                                // OnUnknown decides the result. The request is still answered on
                                // channel 1 with the handler's verdict.
                                OnUnknown(l_FlowManagerEventArgs);

                                // The short response form is used, as for the other non-cashier
                                // targets.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }
                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
                        {
                            // Trace only. The loop keeps waiting for the channel 0 reply.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
                        {
                            // The reply to the StartMenu request ends the flow, and its
                            // OverallResult becomes the flow result. The break leaves l_TimeOut at
                            // the value just reset from m_TimeOut, so the timeout check below does
                            // not match as long as m_TimeOut is not 0.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);

                            // Create Start GUI response object
                            l_ServiceResponse1 = new ServiceResponse(l_Package.Text);

                            // Set Start GUI result
                            l_Result = l_ServiceResponse1.OverallResult;

                            // Get out of while loop
                            break;

                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
                        {
                            // Communication failed with an exception error
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
                        }
                        else
                        {
                            // Communication failed for an unknown reason
                            m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
                        }
                    }

                    // Written on every pass, including passes with an empty package, so the trace
                    // shows the counter going down.
                    m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);

                }

                // Check if while loop exited because of time out or because flow ended
                if (l_TimeOut == 0)
                {
                    // Exited while loop because of time out
                    m_EP.WriteEvent(EventPad.EventType.Info, "Contact TMS ended - Flow has timed out", true, 2);
                    // Set flow result to timed out
                    l_Result = "FlowTimedOut";
                }

            }

            }
            finally
            {
            // Close communication (does not matter if something has already gone wrong)
            CloseCommunicationChannel(l_TCPCommunication);
            }

            // Write Trace
            m_EP.WriteEvent(EventPad.EventType.Info, "Contact TMS ended - Result = " + l_Result, true, 2);

            // Return result of Start GUI
            return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                       "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID +
                                       "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result +
                                       "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                       "</ServiceResponse>\r\n");
        }

        /// <summary>
        /// Convenience overload. Each enum value is turned into its member name with ToString and
        /// passed to the string overload, so the text sent is that name.
        /// </summary>
        public ServiceResponse StartTestAllConnectionsFlow(string WorkstationID, LanguageCode LanguageCode, PrinterStatus PrinterStatus)
        {
            // Only the two enum values are converted; WorkstationID is passed through unchanged.
            return StartTestAllConnectionsFlow(WorkstationID, LanguageCode.ToString(), PrinterStatus.ToString());
        }
        /// <summary>
        /// Test-all-connections flow, built step for step like StartContactTMSFlow. It differs in
        /// the ServiceRequestType passed to StartServiceFlow (TestConnections), the trace texts,
        /// and its menu script of five answers: 2, 4, 1, 1, 1. The request sent on channel 0 and
        /// the response returned still use RequestType "StartMenu".
        /// </summary>
        public ServiceResponse StartTestAllConnectionsFlow(string WorkstationID, string LanguageCode, string PrinterStatus)
        {

            // Validate Start GUI request to see if there a printer error
            ServiceResponse l_ServiceResponse = StartServiceFlow(WorkstationID, ServiceRequestType.TestConnections.ToString(), 
                LanguageCode, "0", PrinterStatus, "Extern");
            // Validation error
            if (l_ServiceResponse.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
            {
                // Return validation error (e.g. an attached printer is not working)
                return l_ServiceResponse;
            }

            // Initialize result
            string l_Result = "Error";

            // Create Start GUI object
            ServiceRequest l_ServiceRequest;
            // Create Start GUI response object
            ServiceResponse l_ServiceResponse1 = null;
            // Create device request object
            DeviceRequest l_DeviceRequest;
            // Create device response object
            DeviceResponse l_DeviceResponse = null;

            // Declare the byte array package that can contain channel 0 and channel 1 data
            ByteArray l_Package;

            // Create a new TCP/IP communication
            TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);
            // Get next request ID for flow
            int l_RequestID = GetNextRequestID();
            // The ID is drawn before channel setup, as in the Contact TMS flow.
            m_EP.WriteEvent(EventPad.EventType.Info, "Test all connections started", true, 2);

            // If setup throws, the flow ends with ConnectionError before anything is sent and
            // before the try/finally below is entered.
            try
            {
                // Start initializing channels 
                l_TCPCommunication.InitializeChannels();
            }
            catch
            {
                // Connection error exception

                // Set Start GUI result
                l_Result = "ConnectionError";

                // Write Trace
                m_EP.WriteEvent(EventPad.EventType.Info, "Test all connections ended - Result = " + l_Result, true, 2);

                // Return Not OK Start GUI response with connection error
                return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                           "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID +
                                           "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result +
                                           "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                           "</ServiceResponse>\r\n");
            }


            // Create Start GUI request
            l_ServiceRequest = new ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern");

            // Script position for this flow's GetMenu answers. It is a local, so it starts at 0 on
            // every call.
            int l_TestStep = 0;

            // First call method Send data to channel 0 (all dependencies are included in this call)
            try
            {
            // A false return skips the wait loop, leaving the result at "Error". The finally block
            // still runs.
            if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value))
            {
                // Set time out object to avoid infinite loop
                int l_TimeOut = m_TimeOutGetMenu;
                // Same countdown as the Contact TMS flow. Starting from 3 gives two passes before
                // the counter reaches 0, and each non-empty package resets it to m_TimeOut.
                while (--l_TimeOut > 0)
                {
                    //  Get data from channel 0 or 1
                    l_Package = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
                    // Process data if anything is waiting
                    if (l_Package.Length > 0)
                    {
                        // Reset time out object
                        l_TimeOut = m_TimeOut;
                        // The status is read after the package arrives. Only the channel 1 request
                        // and channel 0 reply statuses act on the data.
                        if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
                        {
                            // Trace only. The counter has already been reset by this package.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady)
                        {
                            // Trace only.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
                        {
                            // Trace only. The flow keeps waiting.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
                        {
                            // Channel 1 data received, make device response
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

                            // Create device request object from received data
                            l_DeviceRequest = new DeviceRequest(l_Package.Text);

                            // Log device RequestID 
                            m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

                            // Exact, case-sensitive match on OutDeviceTarget. Every branch,
                            // including the fallback, sends exactly one DeviceResponse on channel
                            // 1.
                            if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
                            {
                                // Handle Cashier Display

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);

                                // new decimal(0) is the same value as the 0m used in the other
                                // branches.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, new decimal(0), "", false);

                                // Raised before the scripted answers are worked out. The handler
                                // can set Success and DeviceResponseInBoolean, but it does not see
                                // the menu entry or digest.
                                OnCashierDisplay(l_FlowManagerEventArgs);

                                // Stays null unless the command is GetMenu and the five-step
                                // script still has an entry.
                                string l_DeviceResponseInEnum = null;
                                // Set only for GetChar.
                                string l_DeviceResponseInChar = null;
                                // Set only for GetConfirmation.
                                string l_DeviceResponseInBoolean = null;

                                // Any command other than these three is answered with all input
                                // values null.
                                if (l_DeviceRequest.Command == "GetMenu")
                                {
                                    // Received Get Menu Command

                                    if (l_TestStep == 0)
                                    {
                                        // First Test Step answers menu entry 2
                                        l_DeviceResponseInEnum = "2";
                                        // The script for this flow runs 2, 4, 1, 1, 1. This first
                                        // answer moves it to step 1.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 1)
                                    {
                                        // Second Test Step answers menu entry 4
                                        l_DeviceResponseInEnum = "4";
                                        // Second GetMenu; the script moves to step 2.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 2)
                                    {
                                        // Third Test Step answers menu entry 1
                                        l_DeviceResponseInEnum = "1";
                                        // Third GetMenu; the script moves to step 3.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 3)
                                    {
                                        // Fourth Test Step answers menu entry 1
                                        l_DeviceResponseInEnum = "1";
                                        // Fourth GetMenu; the script moves to step 4.
                                        l_TestStep++;
                                    }
                                    else if (l_TestStep == 4)
                                    {
                                        // Fifth Test Step answers menu entry 1
                                        l_DeviceResponseInEnum = "1";
                                        // Fifth and last scripted answer. A sixth GetMenu finds
                                        // l_TestStep at 5, matches no branch and is answered with
                                        // a null menu entry.
                                        l_TestStep++;
                                    }
                                }
                                else if (l_DeviceRequest.Command == "GetChar")
                                {
                                    // Received Get Character Command

                                    // Calculate Hash with password and UnpredictableNumber
                                    var l_MerchantPassword = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;
                                    // The password and UnpredictableNumber are joined with no
                                    // separator and converted to bytes by ByteArray, exactly as in
                                    // the Contact TMS flow.
                                    var l_PasswordBytes = new ByteArray(l_MerchantPassword);
                                    // A new SHA256 instance is created for each GetChar request.
                                    var sha256 = System.Security.Cryptography.SHA256.Create();
                                    // Gives a 32-byte digest of the whole byte array.
                                    var hash = sha256.ComputeHash(l_PasswordBytes.Value);
                                    // Collects two hex characters per digest byte.
                                    StringBuilder sb = new StringBuilder();
                                    // Convert byte array to a string   
                                    for (int i = 0; i < hash.Length; i++)
                                    {
                                        // Each byte becomes two uppercase hex digits, e.g. 10
                                        // gives "0A", so the digest always gives 64 characters.
                                        sb.Append(hash[i].ToString("X2"));
                                    }
                                    // Sent as the character input of the response.
                                    l_DeviceResponseInChar = sb.ToString();
                                }
                                else if (l_DeviceRequest.Command == "GetConfirmation")
                                {
                                    // Received Get Confirmation Command
                                    l_DeviceResponseInBoolean = l_FlowManagerEventArgs.DeviceResponseInBoolean.ToString().ToLower();
                                }

                                // Success chooses the three result fields. The computed input
                                // values go out whether the result is "Success" or "Failure".
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success", l_DeviceRequest.InDeviceTarget, "Success", 
                                        l_DeviceResponseInEnum, l_DeviceResponseInChar, l_DeviceResponseInBoolean);
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure", l_DeviceRequest.InDeviceTarget, "Failure",
                                        l_DeviceResponseInEnum, l_DeviceResponseInChar, l_DeviceResponseInBoolean);
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
                            {
                                // Handle Customer Display
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);

                                // Customer display requests get no input values and use the short
                                // response form.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);

                                // The hook's Success alone picks the response result.
                                OnCustomerDisplay(l_FlowManagerEventArgs);

                                // The overall and output-device results are both set from Success.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "Printer")
                            {
                                // Handle Printer

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);

                                // Printer requests follow the same pattern: the hook runs, then a
                                // response with two results is sent on channel 1.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);

                                // Only the hook sees the print data, through the args.
                                OnPrinter(l_FlowManagerEventArgs);
                                // Picks between the "Success" and "Failure" forms of the short
                                // response.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
                            {
                                // Handle Journal Printer

                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);

                                // Journal printer requests follow the printer pattern with their
                                // own hook.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 
                                                                                                        0m, "", false);
                                // The handler's Success value is the only input to the response
                                // below.
                                OnJournalPrinter(l_FlowManagerEventArgs);

                                // Both result fields are set from the same flag.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "E-Journal")
                            {
                                // Handle E-Journal
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);

                                // E-Journal requests get their own args instance and hook.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None,
                                    0m, "", false);
                                // Raised before the response exists, so the handler cannot change
                                // the response directly.
                                OnEJournal(l_FlowManagerEventArgs);

                                // A false Success sends "Failure" in both result fields.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox")
                            {
                                // Handle Delivery Box
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);

                                // Delivery box requests follow the same pattern.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None,
                                    0m, "", false);


                                // The hook runs first; its Success value picks the result.
                                OnDeliveryBox(l_FlowManagerEventArgs);
                                // The response is sent whichever way this test goes.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }

                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
                            }
                            else
                            {
                                // Any unmatched target, including null, is logged with the same
                                // last argument as the start and end traces.
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

                                // Same args as the named targets, so the handler can inspect the
                                // raw text.
                                FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(l_Package.Text, (CardServiceResponse)null,
                                                                                                        (ServiceResponse)null,
                                                                                                        l_DeviceRequest, false, DeviceResponseInputType.None, 0m, "", false);
                                // The handler's verdict still produces a response on channel 1.
                                OnUnknown(l_FlowManagerEventArgs);

                                // Short response form, as for the other non-cashier targets.
                                if (l_FlowManagerEventArgs.Success)
                                {
                                    // Create device response OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Success", l_DeviceRequest.OutDeviceTarget, "Success");
                                }
                                else
                                {
                                    // Create device response NOT OK
                                    l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType,
                                        "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
                                }
                                // Send device response (request was received in channel 1)
                                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);

                            }
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
                        {
                            // Trace only. The loop keeps waiting for the channel 0 reply.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
                        {
                            // The channel 0 reply supplies the OverallResult and ends the loop.
                            // Because l_TimeOut was just reset to m_TimeOut, the timeout check
                            // does not match unless m_TimeOut is 0.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);

                            // Create Start GUI response object
                            l_ServiceResponse1 = new ServiceResponse(l_Package.Text);

                            // Set Start GUI result
                            l_Result = l_ServiceResponse1.OverallResult;

                            // Get out of while loop
                            break;

                        }
                        else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
                        {
                            // Communication failed with an exception error
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
                        }
                        else
                        {
                            // Communication failed for an unknown reason
                            m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
                        }
                    }

                    // Written on every pass, including empty ones, so the trace shows the counter
                    // going down.
                    m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);

                }

                // Check if while loop exited because of time out or because flow ended
                if (l_TimeOut == 0)
                {
                    // Exited while loop because of time out
                    m_EP.WriteEvent(EventPad.EventType.Info, "Test all connections ended - Flow has timed out", true, 2);
                    // Set flow result to timed out
                    l_Result = "FlowTimedOut";
                }

            }

            }
            finally
            {
            // Close communication (does not matter if something has already gone wrong)
            CloseCommunicationChannel(l_TCPCommunication);
            }

            // Write Trace
            m_EP.WriteEvent(EventPad.EventType.Info, "Test all connections ended - Result = " + l_Result, true, 2);

            // Return result of Start GUI
            return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                       "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID +
                                       "\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result +
                                       "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
                                       "</ServiceResponse>\r\n");
        }

        /// <summary>
        /// Shared by both flows. Each flow calls it once, before channel setup.
        /// </summary>
        private int GetNextRequestID()
        {
            // The pre-increment stores and returns the new value: with m_RequestID at 5, this
            // returns 6 and leaves 6 stored. In C#'s default unchecked context, int.MaxValue would
            // wrap to int.MinValue.
            return ++m_RequestID;
        }

        /// <summary>
        /// Reads the counter without changing it.
        /// </summary>
        private int GetCurrentRequestID()
        {
            // Gives the ID most recently returned by GetNextRequestID, as long as nothing else has
            // changed m_RequestID since.
            return m_RequestID;
        }

    }
}
