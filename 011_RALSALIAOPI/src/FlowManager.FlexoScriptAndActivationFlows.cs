/*
 * Runs two kinds of flows against a remote engine over a pair of TCP channels, and reports
 * failures as hand-built ServiceResponse XML with an OverallResult string. StartFlexoScriptFlow
 * opens the channels and sends a ServiceRequest on channel 0. It then loops over reads: device
 * requests that arrive on channel 1 go to the matching OnXxx hook and are answered with a
 * DeviceResponse, and the loop ends when the ServiceResponse arrives on channel 0 or a countdown
 * runs out. StartActivationFlow first tries an ActivateTerminal service flow; only if that returns
 * ValidationError does it use GetStatus results to choose between StartActivationFlowV10 and
 * StartActivationFlowV09. An exception during the Flexo conversation closes the channel and is
 * rethrown.
 */
using System.Xml; // XmlDocument
using System.Net.Sockets;
using System.Collections.Specialized; // StringCollection

using RALSALIA.OPI.Message;

namespace RALSALIA.OPI
{
	/// <summary>
	/// Flow Manager for an OPI-enabled workstation (no user interface)
	/// </summary>
	public partial class FlowManager
	{
		/// <summary>
		/// Runs one Flexo script request as a full blocking conversation. It returns either the
		/// engine's own ServiceResponse or a synthesized one whose OverallResult is
		/// ConnectionError, FlowTimedOut or Error. The service name, script name and parameters go
		/// into the ServiceRequest unchanged.
		/// </summary>
		public ServiceResponse StartFlexoScriptFlow(string WorkstationID, string LanguageCode, string PrinterStatus, 
			string FlexoServiceName, string FlexoScriptName, StringCollection FlexoParams)
		{
			// This value is replaced only by the XML of a received ServiceResponse. If the loop
			// ends any other way without the timeout branch firing, the final check builds an
			// Error envelope.
			string l_Result = "Error";
            ServiceRequest l_OutgoingRequest;
            ServiceResponse l_OutgoingResponse;
            DeviceRequest l_IncomingRequest;
            DeviceResponse l_IncomingResponse;
            ByteArray l_IncomingData;

            // Get communication instance for IP sockets
			TCPCommunication l_Channel = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);
			
			// Get the next requestid, actually this will increment the next requestid by one
			int l_RequestID = GetNextRequestID();

			// The request ID is taken before the channels are opened, so even a ConnectionError
			// response carries a freshly allocated ID.
			m_EP.WriteEvent(EventPad.EventType.Info, "Flexo script started", true, 2);

			// If InitializeChannels throws, nothing is sent. The exception is swallowed and a
			// ConnectionError envelope goes back with the ApplicationID and RequestType fixed to
			// Flexo and OnlineAgent.
			try
			{
				l_Channel.InitializeChannels();
			}
			catch
			{
				// Message to PosEngine
				l_Result = "ConnectionError";
				
				// Log result
				m_EP.WriteEvent(EventPad.EventType.Info, "Flexo script ended - Result = " + l_Result, true, 2);
				
				// Send the error response string back to PosEngine
				return (new ServiceResponse(
					"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
					"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + 
					"\" ApplicationID=\"Flexo\" RequestType=\"OnlineAgent\" OverallResult=\"" +
					l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
			}
			
			// Compose OutgoingRequest
			l_OutgoingRequest = new ServiceRequest(
				WorkstationID, 
				l_RequestID.ToString(), 
				ServiceApplicationID.Flexo.ToString(), 
				ServiceRequestType.OnlineAgent.ToString(), 
				LanguageCode, "0", 
				PrinterStatus,
				null,
				FlexoServiceName, FlexoScriptName, FlexoParams); 

			// The try spans sending, parsing and every event handler, so any exception among them
			// closes the channel before it reaches the caller.
			try
			{
			// If SendDataToChannel0 returns false, the conversation is skipped. l_Result stays
			// "Error", and the method falls through to close the channel and return an Error
			// envelope.
			if (l_Channel.SendDataToChannel0(new ByteArray(l_OutgoingRequest.XMLData).Value) )
			{
				//**********************************************************************************	
				// Start conversation
				//**********************************************************************************	
				int l_time = m_TimeOutGetStatus;
				// Pre-decrement countdown. With m_TimeOutGetStatus = 3, the values are 2, then 1,
				// then 0, which stops the loop, so at most two waits happen before a timeout. A
				// starting value of 0 or less skips the loop and leaves l_time negative.
				while ((--l_time) > 0)
				{
					// Copy incoming data to l_IncomingData
					l_IncomingData = new ByteArray(l_Channel.WaitDataFromChannels());
				
					// Empty reads only lower the counter. Each non-empty read resets it to
					// m_TimeOut, so the timeout counts consecutive empty waits, not total
					// conversation time. The first budget comes from m_TimeOutGetStatus and later
					// budgets from m_TimeOut.
					if (l_IncomingData.Length > 0)
					{
						l_time = m_TimeOut;
						
						// The branch is chosen by the channel's CommunicationStatus after the
						// read, not by the data's content. Idle, ChannelsReady,
						// Channel0RequestSent and Channel1ResponseSent are only logged, and the
						// loop keeps waiting.
						if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
						}
						else if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
						}
						else if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
						}
                        else if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

                            // Get incoming request from PosEngine
                            l_IncomingRequest = new DeviceRequest(l_IncomingData.Text);
                            // The received text is parsed as a DeviceRequest. Its OutDeviceTarget
                            // then picks one hook through exact, case-sensitive string
                            // comparisons.
                            m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_IncomingRequest.RequestID , true, 0);
                            
                            // CashierDisplay
                            if (l_IncomingRequest.OutDeviceTarget == "CashierDisplay")
							{
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay" , true, 0);

								// Each handler gets a fresh FlowManagerEventArgs wrapping the raw
								// XML and the parsed request, and reports back only through that
								// object.
								FlowManagerEventArgs l_FM_Args_CashierDisplay = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
									
								OnCashierDisplay(l_FM_Args_CashierDisplay);

								// Unlike the other targets, the cashier display reply is built by
								// GetDeviceResponse from the request and the handler's args, not
								// as a fixed Success/Failure acknowledgement.
								l_IncomingResponse = GetDeviceResponse(l_IncomingRequest, l_FM_Args_CashierDisplay);

								// Send response
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
                            // CustomerDisplay
                            else if (l_IncomingRequest.OutDeviceTarget == "CustomerDisplay")
							{
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay" , true, 0);

								FlowManagerEventArgs l_FM_Args_CustomerDisplay = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
									
								OnCustomerDisplay(l_FM_Args_CustomerDisplay);

								// The acknowledgement copies the request's WorkstationID,
								// RequestID and RequestType so it pairs with that request. When
								// Success is true on the args, both result fields are "Success";
								// otherwise both are "Failure".
								if (l_FM_Args_CustomerDisplay.Success)
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Success", l_IncomingRequest.OutDeviceTarget, "Success");
								}
								else
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Failure", l_IncomingRequest.OutDeviceTarget, "Failure");
								}

								// Send acknowledge
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
                            // Printer
                            else if (l_IncomingRequest.OutDeviceTarget == "Printer")
							{
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer" , true, 0);
								
								FlowManagerEventArgs l_FM_Args_Printer = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
									
								// Uses the same acknowledgement pattern as the customer display,
								// driven by the Success flag that OnPrinter leaves on its args.
								OnPrinter(l_FM_Args_Printer);

								if (l_FM_Args_Printer.Success)
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Success", l_IncomingRequest.OutDeviceTarget, "Success");
								}
								else
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Failure", l_IncomingRequest.OutDeviceTarget, "Failure");
								}

								// Send acknowledge
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
                            // JournalPrinter
                            else if (l_IncomingRequest.OutDeviceTarget == "JournalPrinter")
							{
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter" , true, 0);

								FlowManagerEventArgs l_FM_Args_JournalPrinter = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
									
								// Journal printer requests follow the identical Success/Failure
								// acknowledgement on channel 1.
								OnJournalPrinter(l_FM_Args_JournalPrinter);

								if (l_FM_Args_JournalPrinter.Success)
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Success", l_IncomingRequest.OutDeviceTarget, "Success");
								}
								else
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Failure", l_IncomingRequest.OutDeviceTarget, "Failure");
								}

								// Send acknowledge
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
                            // EJournal
                            else if (l_IncomingRequest.OutDeviceTarget == "E-Journal")
							{
								// The target must match the hyphenated string "E-Journal" exactly;
								// any other spelling falls through to the unknown branch.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal" , true, 0);

								FlowManagerEventArgs l_FM_Args_EJournal = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
									
								OnEJournal(l_FM_Args_EJournal);

								if (l_FM_Args_EJournal.Success)
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Success", l_IncomingRequest.OutDeviceTarget, "Success");
								}
								else
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Failure", l_IncomingRequest.OutDeviceTarget, "Failure");
								}

								// Send acknowledge
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
                            // DeliveryBox
                            else if (l_IncomingRequest.OutDeviceTarget == "DeliveryBox")
							{
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox" , true, 0);

								FlowManagerEventArgs l_FM_Args_DeliveryBox = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
							
								// The delivery box is answered the same way; its result depends
								// only on the Success flag set by OnDeliveryBox.
								OnDeliveryBox(l_FM_Args_DeliveryBox);

								if (l_FM_Args_DeliveryBox.Success)
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Success", l_IncomingRequest.OutDeviceTarget, "Success");
								}
								else
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Failure", l_IncomingRequest.OutDeviceTarget, "Failure");
								}

								// Send acknowledge
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
                            // Unknown
                            else
							{
								// Any unmatched target, including a null one, lands here and is
								// logged at level 2. It is still answered on channel 1, with
								// OnUnknown's Success choosing "Success" or "Failure".
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

								FlowManagerEventArgs l_FM_Args_Unknown = 
									new FlowManagerEventArgs(l_IncomingData.Text, null, null, l_IncomingRequest, false, DeviceResponseInputType.None, 0, "", false);
									
								OnUnknown(l_FM_Args_Unknown);

								if (l_FM_Args_Unknown.Success)
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Success", l_IncomingRequest.OutDeviceTarget, "Success");
								}
								else
								{
									l_IncomingResponse = new DeviceResponse(
										l_IncomingRequest.WorkstationID, l_IncomingRequest.RequestID, l_IncomingRequest.RequestType,
										"Failure", l_IncomingRequest.OutDeviceTarget, "Failure");
								}

								// Send acknowledge
								l_Channel.SendDataToChannel1(new ByteArray(l_IncomingResponse.XMLData).Value);
							}
						}
						else if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
						}
						else if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);
						
							// Get response from PosEngine
							l_OutgoingResponse = new ServiceResponse(l_IncomingData.Text);
							// The engine's ServiceResponse is kept as XML text. The break leaves
							// the loop with l_time reset to m_TimeOut, so the timeout branch below
							// is skipped, and the text is parsed again when the method returns.
							l_Result = l_OutgoingResponse.XMLData;
							
							break;
						}
						else if (l_Channel.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
						{
							// An Error status is only logged; the loop keeps waiting, and the
							// counter has already been reset by the non-empty read.
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
						}
						else
						{
							m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
						}
					}
					// Logged on every pass, including empty reads, so the log shows the countdown
					// falling.
					m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_time.ToString(), true, 0);
				} // end while

				// Only a countdown that ends at exactly zero counts as a timeout. A break leaves
				// l_time above zero, and a non-positive starting budget leaves it negative, which
				// ends as Error.
				if (l_time == 0)
				{
					// Device has timed out
					m_EP.WriteEvent(EventPad.EventType.Info, "Flexo script ended - Flow has timed out", true, 2);
				
					// This path returns early, so it closes the channel itself instead of relying
					// on the close after the try.
					CloseCommunicationChannel(l_Channel);
				
					l_Result = "FlowTimedOut";
					
					m_EP.WriteEvent(EventPad.EventType.Info, "Flexo script ended - Result = " + l_Result, true, 2);
				
					// Send the error response string back to PosEngine
					return (new ServiceResponse(
						"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
						"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + 
						"\" ApplicationID=\"Flexo\" RequestType=\"OnlineAgent\" OverallResult=\"" +
						l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
				}
			}
			}
			catch
			{
				// Closes the channel on any exception from the conversation; the bare throw keeps
				// the original stack trace for the caller.
				CloseCommunicationChannel(l_Channel);
				throw;
			}

			// Close communication channel
			CloseCommunicationChannel(l_Channel);

			// Log result
			m_EP.WriteEvent(EventPad.EventType.Info, "Flexo script ended - Result = " + l_Result, true, 2);
			
			// Return result
			if (l_Result == "Error")
			{
				// Same envelope layout as the ConnectionError and FlowTimedOut cases, reusing the
				// request ID allocated at the start.
				return (new ServiceResponse(
					"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
					"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + 
					"\" ApplicationID=\"Flexo\" RequestType=\"OnlineAgent\" OverallResult=\"" +
					l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
			}
			// Wraps the engine's reply text in a new ServiceResponse for the caller.
			return new ServiceResponse(l_Result);			
		}		

		//*************************************************************************
		// All activation services
		//*************************************************************************
		public ServiceResponse StartActivationFlow(string WorkstationID, LanguageCode LanguageCode, PrinterStatus PrinterStatus)
		{
			// Enum overload: both enums are converted with ToString, so the string overload
			// receives their member names.
			return StartActivationFlow(WorkstationID, LanguageCode.ToString(), PrinterStatus.ToString());
		}

		/// <summary>
		/// Activates the terminal and returns either a response produced by one of the flows it
		/// calls or a synthesized envelope with RequestType StartMenu. The synthesized
		/// OverallResult is Activated, Deactivated, DayClosed or UnknownStatus.
		/// </summary>
		public ServiceResponse StartActivationFlow(string WorkstationID, string LanguageCode, string PrinterStatus)
		{
			string l_Result;
			
			// Check if terminal is idle
			ServiceResponse l_ServiceResponse = StartServiceFlow(WorkstationID, ServiceRequestType.ActivateTerminal.ToString(), LanguageCode, "0", PrinterStatus, "Extern");
				
			// Every OverallResult except ValidationError, whether success or failure, is returned
			// as is. Only ValidationError leads to the manual GetStatus-driven sequence.
			if (l_ServiceResponse.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
			{
				// A result other than validationerror
				return l_ServiceResponse;
			}
			else
			{
				// Validation error so call flow manually, first perform GetStatus to check activation status
				l_Result = "Error";
				ServiceResponse l_GetStatus = null;
				bool l_EnableStatus = false;
				// GetStatus decides the route. Success allows the status checks below,
				// ValidationError goes to the V09 flow, and any other result is returned
				// unchanged.
				l_GetStatus = StartGetStatusFlow(WorkstationID, LanguageCode, PrinterStatus);
				if (l_GetStatus.OverallResult == ServiceResponseOverallResult.Success.ToString())
				{
					l_EnableStatus = true;
				}
				else if (l_GetStatus.OverallResult == ServiceResponseOverallResult.ValidationError.ToString())
				{
					l_EnableStatus = false;
				}
				else
				{
					return l_GetStatus;
				}
				// Status is allowed perform activation
				if (l_EnableStatus)
				{
					m_EP.WriteEvent(EventPad.EventType.Info, "Activation started", true, 2);	
					// Idle with Ok or ReprintTicket means no activation is needed. A synthesized
					// "Activated" response is returned, using GetCurrentRequestID rather than
					// allocating a new ID.
					if ((l_GetStatus.TerminalStatus == "Idle" && l_GetStatus.TerminalSubStatus == "Ok") || 
						(l_GetStatus.TerminalStatus == "Idle" && l_GetStatus.TerminalSubStatus == "ReprintTicket")) 
					{
						l_Result = "Activated";
						m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_Result, true, 2);	
						return (new ServiceResponse(
							"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
							"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + 
							"\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
					}
					// StartActivationFlowV10 runs only for the Loggedout/Deactivated and
					// Inoperable/DayClosed pairs. Every other status pair ends as UnknownStatus.
					if ((l_GetStatus.TerminalStatus == "Loggedout" && l_GetStatus.TerminalSubStatus == "Deactivated") || 
						(l_GetStatus.TerminalStatus == "Inoperable" && l_GetStatus.TerminalSubStatus == "DayClosed"))
					{
						l_ServiceResponse = StartActivationFlowV10(WorkstationID, LanguageCode, PrinterStatus);
						if (l_ServiceResponse.OverallResult == ServiceResponseOverallResult.Success.ToString())
						{
							// After a successful activation, the status is read again so the
							// outcome reflects the terminal's new state rather than the activation
							// reply.
							l_GetStatus = StartGetStatusFlow(WorkstationID, LanguageCode, PrinterStatus);
							if (l_GetStatus.OverallResult == ServiceResponseOverallResult.Success.ToString())
							{
								if ((l_GetStatus.TerminalStatus == "Idle" && l_GetStatus.TerminalSubStatus == "Ok") || 
									(l_GetStatus.TerminalStatus == "Idle" && l_GetStatus.TerminalSubStatus == "ReprintTicket"))
								{
									// A terminal that is now idle gets the GetStatus response
									// itself back. Its OverallResult is Success, not the
									// "Activated" used when no activation was run.
									return l_GetStatus;
								}
								// If the terminal is still deactivated after a successful
								// activation call, this is reported as "Deactivated".
								if (l_GetStatus.TerminalStatus == "Loggedout" && l_GetStatus.TerminalSubStatus == "Deactivated")
								{
									l_Result = "Deactivated";
									m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_Result, true, 2);	
									return (new ServiceResponse(
										"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
										"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + 
										"\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
								}
								// If the second status read still shows the day as closed, the
								// result is "DayClosed".
								if (l_GetStatus.TerminalStatus == "Inoperable" && l_GetStatus.TerminalSubStatus == "DayClosed")
								{
									l_Result = "DayClosed";
									m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_Result, true, 2);	
									return (new ServiceResponse(
										"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
										"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + 
										"\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
								}
								// Any other status after activation is reported as UnknownStatus
								// instead of being returned raw.
								l_Result = "UnknownStatus";
								m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_Result, true, 2);	
								return (new ServiceResponse(
									"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
									"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + 
									"\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
							}
							else
							{
								// A failing second GetStatus is passed back unchanged.
								return l_GetStatus;
							}
						}
						else 
						{
							// A non-Success result from StartActivationFlowV10 is returned
							// directly, with no further status read.
							return l_ServiceResponse;	
						}						
					}
					else
					{
						l_Result = "UnknownStatus";
						m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_Result, true, 2);	
						return (new ServiceResponse(
							"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
							"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + GetCurrentRequestID() + 
							"\" RequestType=\"StartMenu\" OverallResult=\"" + l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n</ServiceResponse>\r\n"));
					}
				}
				else
				{
					// A ValidationError from GetStatus hands the whole activation to the V09 flow
					// with the same string arguments.
					return StartActivationFlowV09(WorkstationID, LanguageCode, PrinterStatus);
				}
			}
		}
	} // End FlowManager
} // End namespace
