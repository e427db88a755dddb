/*
 * Deactivates a terminal, choosing between two protocols from what the terminal reports.
 * StartDeactivationFlow first sends a DeactivateTerminal service request and continues only when
 * that answers ValidationError. It then asks for the terminal status: a successful status request
 * leads to StartDeactivationFlowV10, and another ValidationError leads to
 * StartDeactivationFlowV09. The V09 path drives the terminal's StartMenu over two TCP channels. It
 * sends the service request on channel 0, answers each device request from channel 1 by raising
 * the matching device event, supplies menu keys and a hashed merchant password itself, and stops
 * at the service response on channel 0. Results the class decides itself go back as a small
 * ServiceResponse XML document whose OverallResult holds the result word.
 */
using System;
using System.Security.Cryptography;
using RALSALIA.OPI.Message;
using RALSALIA.OPI;

namespace RALSALIA.OPI
{
	public partial class FlowManager
	{
        /// <summary>
        /// Returns the response of whichever step settled the outcome: the service-level check, a
        /// failed status or deactivation request, the V09 flow, or a locally built XML response
        /// with OverallResult Activated, Deactivated, DayClosed or UnknownStatus. The status
        /// request is made before any deactivation, so a terminal already logged out or closed for
        /// the day is reported without a deactivation being sent. WorkstationID, LanguageCode and
        /// PrinterStatus are passed unchanged to every request made from here.
        /// </summary>
        public ServiceResponse StartDeactivationFlow(string WorkstationID, string LanguageCode, String PrinterStatus)
        {        	
        	// Service level check
        	ServiceResponse l_ServiceResponse = StartServiceFlow(WorkstationID, 
                                                ServiceRequestType.DeactivateTerminal.ToString(),
                                                LanguageCode, "0", PrinterStatus, "Extern");
            // Any result other than ValidationError, including Success, ends the flow here with
            // that response. Only a ValidationError from the DeactivateTerminal request lets the
            // status probe and the versioned deactivation below run.
            if (l_ServiceResponse.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
                return l_ServiceResponse;
                        
            // Local variables
            String l_DeactivationResult = "Error";
			// Holds the first status response and, after a successful V10 deactivation, is
			// overwritten by a second one; both the path choice and the result mapping read from
			// it.
			ServiceResponse l_StatusServiceResponse = null;
			Boolean l_UseDeactivationV10 = false;
			
			// Check deactivation version and if opportune terminal status
			l_StatusServiceResponse = this.StartGetStatusFlow(WorkstationID, LanguageCode, PrinterStatus);
            // The status request doubles as a version probe. Success selects the V10 path and
            // ValidationError the V09 path. Any other result is handed back as it is, so the
            // caller sees the status flow's own OverallResult.
            if (l_StatusServiceResponse.OverallResult == ServiceResponseOverallResult.Success.ToString())
            {
            	// Deactivation v10 available
            	l_UseDeactivationV10 = true;
            }
            else if (l_StatusServiceResponse.OverallResult == ServiceResponseOverallResult.ValidationError.ToString())
            {
            	// Deactivation v9 used
            	l_UseDeactivationV10 = false;
            }
            else
            {
            	// Status can not be obtained
            	return l_StatusServiceResponse;
            }
            
            // Only the V10 path reads TerminalStatus and TerminalSubStatus; the V09 path gets no
            // status and instead learns from the menu text whether the terminal is already
            // deactivated.
            if (l_UseDeactivationV10)
            {
	            // Start deactivation V1.0
	            m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation started", true, 2);
	            // Deactivation is attempted only from Idle with sub-status Ok or ReprintTicket.
	            // Loggedout/Deactivated and Inoperable/DayClosed are answered without contacting
	            // the terminal again, and every other pair falls through to UnknownStatus.
	            if ((l_StatusServiceResponse.TerminalStatus == "Idle" && l_StatusServiceResponse.TerminalSubStatus == "Ok") ||
	            	((l_StatusServiceResponse.TerminalStatus == "Idle" && l_StatusServiceResponse.TerminalSubStatus == "ReprintTicket")))
	            {
	            	// Only this response's OverallResult is used. On success the real outcome is
	            	// read from a fresh status request, not from this response.
	            	ServiceResponse l_DeactivationServiceResponse = StartDeactivationFlowV10(WorkstationID, LanguageCode, PrinterStatus);	
			         if (l_DeactivationServiceResponse.OverallResult == ServiceResponseOverallResult.Success.ToString())
			         {
			         	// Get new terminal status
			         	l_StatusServiceResponse = this.StartGetStatusFlow(WorkstationID, LanguageCode, PrinterStatus);
			         	// If the second status request fails, that status response is returned, so
			         	// the result alone does not show that the deactivation request itself
			         	// succeeded.
			         	if (l_StatusServiceResponse.OverallResult == ServiceResponseOverallResult.Success.ToString())
			         	{
				         	// Still being Idle after a successful deactivation request is reported
				         	// as Activated. For example, Idle/ReprintTicket before and Idle/Ok
				         	// after both give Activated.
				         	if ((l_StatusServiceResponse.TerminalStatus == "Idle" && l_StatusServiceResponse.TerminalSubStatus == "Ok") ||
						            	((l_StatusServiceResponse.TerminalStatus == "Idle" && l_StatusServiceResponse.TerminalSubStatus == "ReprintTicket")))
						    {
						    	// Terminal Activated    	
				            	l_DeactivationResult = "Activated";    	
					            m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_DeactivationResult, true, 2);
		    					// The response is built by string concatenation, with RequestType
		    					// StartMenu and the ID from GetCurrentRequestID. WorkstationID is
		    					// inserted as is, so it must not contain quotes or angle brackets
		    					// or the XML will not parse.
		    					return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
					                                        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_DeactivationResult + "\" " +
					                                        "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
					                                        "</ServiceResponse>\r\n");
						    }
						    else if ((l_StatusServiceResponse.TerminalStatus == "Loggedout" && l_StatusServiceResponse.TerminalSubStatus == "Deactivated"))
						    {
						    	// Terminal Deactivated
						    	return l_StatusServiceResponse;
					        }
					        else if ((l_StatusServiceResponse.TerminalStatus == "Inoperable" && l_StatusServiceResponse.TerminalSubStatus == "DayClosed"))
						    {
						    	// Terminal Day Closed    	
				            	l_DeactivationResult = "DayClosed";    	
					            m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_DeactivationResult, true, 2);
		    					// Same XML shape as the Activated case; only the OverallResult
		    					// word differs.
		    					return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
					                                        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_DeactivationResult + "\" " +
					                                        "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
					                                        "</ServiceResponse>\r\n");
						    }
						    else
						    {
						    	// Unknown
						    	l_DeactivationResult = "UnknownStatus";    	
					            m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_DeactivationResult, true, 2);
		    					// Any other status pair after deactivation, such as Inoperable
		    					// with a sub-status other than DayClosed, is reported as
		    					// UnknownStatus rather than passing the status response through.
		    					return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
					                                        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_DeactivationResult + "\" " +
					                                        "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
					                                        "</ServiceResponse>\r\n");
						    }
				        }
				        else
				        {
				        	// The status request after deactivation did not succeed, so its
				        	// response is returned unchanged.
				        	return l_StatusServiceResponse;
				        }
					 }
			         else
			         {
			         	// The V10 deactivation did not succeed, so its own response goes back to
			         	// the caller instead of a locally built one.
			         	return l_DeactivationServiceResponse;
					 }				          
	            }
	            else if ((l_StatusServiceResponse.TerminalStatus == "Loggedout" && l_StatusServiceResponse.TerminalSubStatus == "Deactivated"))
	            {
	            	// Terminal already Deactivated
	            	l_DeactivationResult = "Deactivated";
	            	// After a successful deactivation the Loggedout/Deactivated case returns the
	            	// status response itself. Here, with no deactivation sent, it is reported
	            	// through a locally built response whose OverallResult is Deactivated.
	            	m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_DeactivationResult, true, 2);
	            	return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
	            	                            "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_DeactivationResult + "\" " +
	            	                            "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	            	                            "</ServiceResponse>\r\n");
	            }
	            else if ((l_StatusServiceResponse.TerminalStatus == "Inoperable" && l_StatusServiceResponse.TerminalSubStatus == "DayClosed"))
	            {
	            	// Terminal Day Closed
	            	l_DeactivationResult = "DayClosed";
	            	// The day was closed before any deactivation, so the terminal is left alone
	            	// and DayClosed is reported.
	            	m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_DeactivationResult, true, 2);
	            	return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
	            	                            "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_DeactivationResult + "\" " +
	            	                            "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	            	                            "</ServiceResponse>\r\n");
	            }
	            else
	            {
	            	// Unknown
	            	l_DeactivationResult = "UnknownStatus";
	            	// Covers every pair other than the three handled above, for example Idle with
	            	// a sub-status other than Ok or ReprintTicket; no deactivation is sent.
	            	m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_DeactivationResult, true, 2);
	            	return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
	            	                            "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_DeactivationResult + "\" " +
	            	                            "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	            	                            "</ServiceResponse>\r\n");
				}
	        }
	        else
	        { 	
	        	// Start deactivation V0.9
	        	return StartDeactivationFlowV09(WorkstationID, LanguageCode, PrinterStatus);
            }
            
        }
        
        
        /// <summary>
        /// Deactivates through the terminal's StartMenu by working through its menu automatically.
        /// Result words: ConnectionError if the channels cannot be opened; Error if the start
        /// request cannot be sent; FlowTimedOut if the wait loop counts down to zero;
        /// AlreadyDeactivated if the expected menu entry is missing and the terminal answers the
        /// abort with Success. In all other cases the result is the OverallResult of the terminal's
        /// service response.
        /// </summary>
        private ServiceResponse StartDeactivationFlowV09(string WorkstationID, string LanguageCode, String PrinterStatus)
        {
            // Local variables
            String l_OverallResult = "Error";

            // Communication objects
            TCPCommunication traCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);
            // Rebuilt as an AbortRequest when the fourth menu lacks the deactivation entry; the
            // rebuilt request reuses traRequestID.
            ServiceRequest traServiceRequest;
            // Assigned only when a channel 0 response arrives and read only inside the loop; the
            // returned XML is always built from l_OverallResult.
            ServiceResponse traServiceResponse = null;
            DeviceRequest traDeviceRequest;
            DeviceResponse traDeviceResponse;
            ByteArray traByteArray;

            // Additional parameters
            Int32 traRequestID;

            // Internal variables
            Int32 i;

            // Get a new unique RequestID
            traRequestID = GetNextRequestID();

            m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation started (v9)", true, 2);

            // If opening the channels throws, ConnectionError is returned at once and the
            // exception itself is discarded.
            try
            {
                // Initialize communications channels
                traCommunication.InitializeChannels();
                
            }
            catch
            {
                // Communication with OPI offline

                // Log
                l_OverallResult = "ConnectionError";
                // The response still carries the newly drawn traRequestID, although no request
                // went out under it.
                m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended (v9) - Result = " + l_OverallResult, true, 2);

                // Compose xml response
                return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + traRequestID.ToString() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_OverallResult + "\" " +
                                        "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
                                        "</ServiceResponse>\r\n");
            }

            // Generate a service request
            traServiceRequest = new ServiceRequest(WorkstationID,
                                                   traRequestID.ToString(),
                                                   RALSALIA.OPI.Message.ServiceRequestType.StartMenu.ToString(),
                                                   LanguageCode,
                                                   "0",
                                                   PrinterStatus,
                                                   "Extern");

            // Send request
            Int32 traNumGetMenu = 0;
            // The finally block closes the channels on every exit from the send-and-wait phase: a
            // failed send, a break out of the loop, or an exception thrown by a handler or parser.
            // Such an exception still reaches the caller after the close.
            try
            {
            // When the send returns false, the whole wait loop is skipped, the channels are closed
            // and the result stays Error.
            if (traCommunication.SendDataToChannel0(new ByteArray(traServiceRequest.XMLData).Value))
            {
            	// Communication objects
	            TCPCommunication.TCPCommunicationStatus l_CommunicationStatus;
                // The counter is decremented before the test, so with no data the body runs
                // m_TimeOutGetMenu - 1 times and the loop ends with i equal to 0. For example, 5
                // gives passes with i = 4, 3, 2, 1. A value of 1 ends at once with i = 0, giving
                // FlowTimedOut; 0 or less leaves i negative, so no result is set and Error is
                // returned.
                for (i = m_TimeOutGetMenu; (i -= 1) > 0; )
                {
                    // Wait for data
                    traByteArray = new ByteArray(traCommunication.WaitDataFromChannels());

                    // Process message
                    if (traByteArray.Length > 0)
                    {
                        // Any received data restarts the countdown from m_TimeOut, not
                        // m_TimeOutGetMenu. A break right after this leaves i at m_TimeOut, so the
                        // i == 0 timeout check below fires after a break only if m_TimeOut is 0.
                        i = m_TimeOut;
                        // The branch is chosen from the state TCPCommunication reports for the
                        // data just received. Only Channel1RequestReceived and
                        // Channel0ResponseReceived use the data; the other states are only logged.
                        l_CommunicationStatus = traCommunication.CommunicationStatus;
                        if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
                        }
                        else if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
                        }
                        else if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
                        }
                        else if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

                            // Device request received
                            traDeviceRequest = new DeviceRequest(traByteArray.Text);

                            m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + traDeviceRequest.RequestID, true, 0);
                            // Requests are routed by OutDeviceTarget to one event per device. Each
                            // branch raises its event with a fresh FlowManagerEventArgs and then
                            // sends one device response on channel 1.
                            if (traDeviceRequest.OutDeviceTarget == "CashierDisplay")
                            {
                                // CashierDisplay request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);

                                // The handler receives the raw request text and the parsed
                                // DeviceRequest. After it returns, a.Success decides whether the
                                // reply reports Success or Failure, and for GetConfirmation
                                // a.DeviceResponseInBoolean supplies the answer.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnCashierDisplay(a);

                                // At most one of these is set, depending on Command, and the rest
                                // go into the device response as null. For any command other than
                                // GetMenu, GetChar or GetConfirmation, all three stay null.
                                String l_InputKey = null;
                                String l_Char = null;
                                String l_InputConfirmation = null;

                                // Menu navigation is scripted by the count of GetMenu requests
                                // seen: keys 2, 2 and 1 for the first three, then a check of the
                                // fourth menu's text. Once traNumGetMenu reaches 4, later GetMenu
                                // requests get no key.
                                if (traDeviceRequest.Command == "GetMenu")
                                {
                                    // Menu navigation
                                    if (traNumGetMenu == 0)
                                    {
                                        // The key does not depend on the menu content; only the
                                        // position in the sequence picks it.
                                        l_InputKey = "2";
                                        traNumGetMenu += 1;
                                    }
                                    else if (traNumGetMenu == 1)
                                    {
                                        l_InputKey = "2";
                                        traNumGetMenu += 1;
                                    }
                                    else if (traNumGetMenu == 2)
                                    {
                                        l_InputKey = "1";
                                        traNumGetMenu += 1;
                                    }
                                    else if (traNumGetMenu == 3)
                                    {
                                        // The fourth menu must contain one of these labels right
                                        // after a '>' character, so only element text starting
                                        // with the label matches. The comparison is
                                        // case-sensitive. If none is found, the terminal is
                                        // treated as already deactivated.
                                        if (traDeviceRequest.OutputXML.IndexOf(">DESACTIVER TERM")!=-1 ||
                                            traDeviceRequest.OutputXML.IndexOf(">TERM DEAKTIVIEREN")!=-1 ||
                                            traDeviceRequest.OutputXML.IndexOf(">DISATTIVARE TERM")!=-1 ||
                                            traDeviceRequest.OutputXML.IndexOf(">DEACTIVATE TERM")!=-1 ||
                                            traDeviceRequest.OutputXML.IndexOf(">DAGAFSLUITING")!=-1)
                                        {
                                            // Key 1 is sent for the matching menu, and the counter
                                            // moves to 4 so later GetMenu requests get no key.
                                            l_InputKey = "1";
                                            traNumGetMenu += 1;
                                        }
                                        else
                                        {
                                            // Asks the terminal to abort the StartMenu, with
                                            // printer status fixed to Available and null as the
                                            // last argument in place of the Extern used for the
                                            // start request.
                                            traServiceRequest = new ServiceRequest(WorkstationID,
                                                                   traRequestID.ToString(),
                                                                   RALSALIA.OPI.Message.ServiceRequestType.AbortRequest.ToString(),
                                                                   LanguageCode,
                                                                   "0",
                                                                   ServiceRequestPrinterStatus.Available.ToString(),
                                                                   null);
                                            // The send result is not checked. A device response
                                            // with no input key is still sent on channel 1 for
                                            // this GetMenu afterwards.
                                            traCommunication.SendDataToChannel0(new ByteArray(traServiceRequest.XMLData).Value);
                                            // Marks the outcome for the Channel0ResponseReceived
                                            // branch, which keeps this word only if the terminal's
                                            // service response reports Success. traNumGetMenu is
                                            // not advanced here, so another GetMenu would run this
                                            // check again.
                                            l_OverallResult = "AlreadyDeactivated";
                                        }
                                    }

                                }
                                else if (traDeviceRequest.Command == "GetChar")
                                {
                                    // PIN security (SHA256 password+UnpredicableNumber)
                                    String textToEncrypt = m_MerchantPassword + traDeviceRequest.UnpredictableNumber;
                                    // The text hashed is the merchant password followed directly
                                    // by the terminal's UnpredictableNumber, with no separator;
                                    // ByteArray turns it into bytes.
                                    ByteArray BA = new ByteArray(textToEncrypt);

                                    byte[] hashValue;
                                    // SHA-256 always yields 32 bytes, so the hex string built
                                    // below is 64 characters long.
                                    hashValue = System.Security.Cryptography.SHA256.Create().ComputeHash(BA.Value);

                                    String passwordSHA256 = "";
                                    for (Int32 j = 0; j < hashValue.Length; j++)
                                    {
                                        // Each byte becomes two uppercase hex digits; for example,
                                        // 0x0A gives "0A".
                                        passwordSHA256 += hashValue[j].ToString("X2");
                                    }

                                    // The hash goes back in the Char field of the device response;
                                    // this method does not send the plain password.
                                    l_Char = passwordSHA256;
                                }
                                else if (traDeviceRequest.Command == "GetConfirmation")
                                {
                                    // Lowercased, so a Boolean True or False is sent as true or
                                    // false.
                                    l_InputConfirmation = a.DeviceResponseInBoolean.ToString().ToLower();
                                }
                                

                                // Device Response
                                if (a.Success)
                                {
                                    // On success, all three result fields say Success and the
                                    // input fields carry the values chosen above; the request's
                                    // InDeviceTarget is echoed back.
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         traDeviceRequest.InDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseInputResult.Success.ToString(),
                                                                         l_InputKey,
                                                                         l_Char,
                                                                         l_InputConfirmation);
                                }
                                else
                                {
                                    // On failure, the same fields carry Failure results, but any
                                    // key, hash or confirmation chosen above is still included.
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         traDeviceRequest.InDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseInputResult.Failure.ToString(),
                                                                         l_InputKey,
                                                                         l_Char,
                                                                         l_InputConfirmation);
                                }

                                // Sent on channel 1, the channel the device request arrived on.
                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                            else if (traDeviceRequest.OutDeviceTarget == "CustomerDisplay")
                            {
                                // CustomerDisplay request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);

                                // Output-only targets get a response with null input target, input
                                // result and input values, so only the Success flag left by the
                                // handler changes the reply.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnCustomerDisplay(a);

                                // Device Response
                                if (a.Success)
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }
                                else
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }

                                // Same reply pattern as the cashier display, without input fields.
                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                            else if (traDeviceRequest.OutDeviceTarget == "Printer")
                            {
                                // Printer request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);

                                // The printer handler decides Success or Failure through
                                // a.Success, exactly as the display handlers do.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnPrinter(a);

                                // Device Response
                                if (a.Success)
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }
                                else
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }

                                // The device response for the printer is sent on channel 1 like
                                // every other device reply.
                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                            else if (traDeviceRequest.OutDeviceTarget == "JournalPrinter")
                            {
                                // JournalPrinter request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);

                                // Same pattern, raised through OnJournalPrinter.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnJournalPrinter(a);

                                // Device Response
                                if (a.Success)
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }
                                else
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }

                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                            else if (traDeviceRequest.OutDeviceTarget == "E-Journal")
                            {
                                // E-Journal request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);

                                // Same pattern, raised through OnEJournal.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnEJournal(a);

                                // Device Response
                                if (a.Success)
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }
                                else
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }

                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                            else if (traDeviceRequest.OutDeviceTarget == "DeliveryBox")
                            {
                                // DeliveryBox request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);

                                // Same pattern, raised through OnDeliveryBox.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnDeliveryBox(a);

                                // Device Response
                                if (a.Success)
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }
                                else
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }

                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                            else
                            {
                                // Unknown request
                                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

                                // Any other target, including a null one, is still answered;
                                // OnUnknown decides Success or Failure in the same way as the
                                // named devices.
                                FlowManagerEventArgs a = new FlowManagerEventArgs(traByteArray.Text, null, null,traDeviceRequest, false, DeviceResponseInputType.None, 0, "", false);
                                OnUnknown(a);

                                // Device Response
                                if (a.Success)
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Success.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Success.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }
                                else
                                {
                                    traDeviceResponse = new DeviceResponse(traDeviceRequest.WorkstationID,
                                                                         traDeviceRequest.RequestID,
                                                                         traDeviceRequest.RequestType,
                                                                         RALSALIA.OPI.Message.DeviceResponseOverallResult.Failure.ToString(),
                                                                         traDeviceRequest.OutDeviceTarget,
                                                                         RALSALIA.OPI.Message.DeviceResponseOutputResult.Failure.ToString(),
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null,
                                                                         null);
                                }

                                // Even an unrecognised request gets its one reply on channel 1
                                // before the loop waits again.
                                traCommunication.SendDataToChannel1(new ByteArray(traDeviceResponse.XMLData).Value);
                            }
                        }
                        else if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
                        }
                        else if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
                        {
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);

                            // The terminal's final service response, parsed from the received
                            // text.
                            traServiceResponse = new ServiceResponse(traByteArray.Text);
                            
                            // Keep the result of an already deactivated terminal
                            if ((l_OverallResult == "AlreadyDeactivated") && (traServiceResponse.OverallResult == "Success"))
                            {
                                // Leaves the loop with AlreadyDeactivated in place; i was just set
                                // to m_TimeOut, so the timeout check below does not overwrite it
                                // unless m_TimeOut is 0.
                                break;
                            }
                            
                            // In every other case the terminal's result is used, including when an
                            // abort was sent and the terminal answered with something other than
                            // Success.
                            l_OverallResult = traServiceResponse.OverallResult;
                            // The loop ends at the first channel 0 response; device requests
                            // arriving after it are not handled.
                            break;
                        }
                        else if (l_CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
                        {
                            // An Error state is only logged. Because the countdown was reset when
                            // the data arrived, repeated error data keeps the loop running.
                            m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
                        }
                        else
                        {
                            m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
                        }
                    }   // if (traByteArray.Length > 0)

                    // Logged on every pass, including passes with no data, so the remaining count
                    // can be followed in the event log.
                    m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + i.ToString(), true, 0);

                }   // For i... endfor.

                // i reaches 0 only when the countdown runs out, or on a break when m_TimeOut is 0.
                // This overrides any result set earlier, including AlreadyDeactivated.
                if (i == 0)
                {
                    m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended (v9) - Flow has timed out", true, 2);
                    l_OverallResult = "FlowTimedOut";
                }

            }   // if (traCommunication.SendDataToChannel0(new ByteArray(traServiceRequest.XMLData).Value))

            }
            finally
            {
            // Close communication channels
            CloseCommunicationChannel(traCommunication);
            }

            // Log
            m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended (v9) - Result = " + l_OverallResult, true, 2);

            // Return overall result with associated transaction response
            return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + traRequestID.ToString() + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_OverallResult + "\" " +
                                        "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
                                        "</ServiceResponse>\r\n");
        }
	}
}
