/*
 * Runs terminal activation for two protocol variants. Each variant opens a two-channel TCP link
 * and sends a StartMenu service request on channel 0. It then loops, answering device requests
 * that arrive on channel 1, until the service response returns on channel 0 or the wait budget
 * runs out. Cashier-display requests get scripted answers: a fixed sequence of menu choices, a
 * SHA-256 hex digest of the merchant password plus the terminal's unpredictable number, or the
 * handler's boolean input. Other targets go to their event handler and are answered Success or
 * Failure. Both variants close the channels in a finally block and return a locally built
 * ServiceResponse holding the final result code.
 */
using System;
using System.Timers;
using RALSALIA.OPI.Message;

namespace RALSALIA.OPI
{
	public partial class FlowManager
	{		
		#region methods
						
		#region RequestV09 ServiceRequest / DeviceResponse Flow
		/// <summary>
		/// Version 9 activation. The caller gets back a ServiceResponse assembled here from
		/// WorkstationID, the request ID and l_OverallResult, not the terminal's own response text.
		/// The result is ConnectionError, FlowTimedOut, AlreadyActivated, Error, or whatever
		/// OverallResult the terminal sent.
		/// </summary>
		private RALSALIA.OPI.Message.ServiceResponse StartActivationFlowV09(string WorkstationID, string LanguageCode, string PrinterStatus) {
			// Stays Error when the StartMenu request cannot be sent on channel 0, because the wait
			// loop is then skipped entirely.
			string l_OverallResult = "Error";
			
			TCPCommunication        l_TCPCommunication; 
			
			int                     l_RequestID;			
			RALSALIA.OPI.Message.ServiceRequest       l_ServiceRequest;
			RALSALIA.OPI.Message.ServiceResponse      l_ServiceResponse;
			RALSALIA.OPI.Message.DeviceRequest        l_DeviceRequest;
			RALSALIA.OPI.Message.DeviceResponse       l_DeviceResponse;
			FlowManagerEventArgs    l_ManagerEventArgs; 
			ByteArray               l_BArray;
			
			// Counts how many GetMenu requests have been answered from the scripted sequence; it
			// drives which menu choice is returned next.
			int                    i;            
			int                    j;
			// Remaining wait budget, counted in calls to WaitDataFromChannels; it is spent by one
			// on every loop pass.
			int                    l_TimeOut;
			
			string l_MOTOCHAR;
			ByteArray l_BArray1;
			byte[] l_MOTOCHAR0Hash;
			string l_MOTOCHAR1;
			
	
			string l_MOTOCONFIRM_Key;
		
			// A fresh connection object is created for every activation; it is handed to
			// CloseCommunicationChannel in the finally block once the loop ends.
			l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP); 
			
			
			// One request ID serves the StartMenu request, any AbortRequest and the returned
			// ServiceResponse, so all three carry the same number.
			l_RequestID             = GetNextRequestID();
			
			m_EP.WriteEvent(EventPad.EventType.Info, "Activation started (v9)", true, 2);
			
			
						
			// If the channels cannot be opened, no request is sent and the method returns
			// ConnectionError straight away; any exception type is caught here.
			try
			{
   
				l_TCPCommunication.InitializeChannels(); 
			}
			
			catch {
				
				l_OverallResult = "ConnectionError";
				
		  		m_EP.WriteEvent(EventPad.EventType.Error, "Activation ended (v9) - Result = " + l_OverallResult, true, 2);
				
				// Same hand-built response shape as the normal exit at the end; only OverallResult
				// differs.
				return new RALSALIA.OPI.Message.ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
	                                      						"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_OverallResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	                                      						"</ServiceResponse>\r\n");
				
			}
			
								
			// Opens the dialogue: a StartMenu service request with the caller's language and
			// printer status; the literal "0" and "Extern" arguments are passed through as given.
			l_ServiceRequest = new RALSALIA.OPI.Message.ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern"); 
			
		
			// Reset before the loop so the first GetMenu received gets the first scripted answer.
			i = 0;
			
			try
			{
			// SendDataToChannel0 reports success as a bool; on false the loop is skipped and the
			// result stays Error, while the finally block still closes the channels.
			if(l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value)) {
				
				// The first wait uses m_TimeOutGetMenu; once any data arrives the budget switches
				// to m_TimeOut.
				l_TimeOut = m_TimeOutGetMenu;
				
				// Pre-decrement means a budget of N allows N-1 consecutive empty waits. With N =
				// 3, passes run at 2 and 1, then the test yields 0 and the loop exits with
				// l_TimeOut == 0, which the check after the loop reports as FlowTimedOut. A break
				// leaves l_TimeOut above 0.
				while(--l_TimeOut > 0)
				{ 
					// An empty result means nothing arrived during this wait; it only spends one
					// unit of the budget and the status is not examined.
					l_BArray = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
					
					if(l_BArray.Length > 0) {
						
						
						// Any non-empty data refreshes the budget, whatever the status turns out
						// to be, so a steady stream of messages keeps the flow alive indefinitely.
						l_TimeOut = m_TimeOut;
						
						
				
						// The status is read after the wait and tells which channel event produced
						// the data. Only Channel1RequestReceived and Channel0ResponseReceived act
						// on it; the other states are logged and the loop continues.
						if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle) {
							
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);  
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady) {
						
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);  
						} 
					
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent) {
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);  
						} 
					
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived) { 
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);  
							
							
						
							// The received bytes are parsed as a device request from the terminal;
							// its OutDeviceTarget selects the branch below, and its IDs and
							// targets are echoed back in the reply.
							l_DeviceRequest = new RALSALIA.OPI.Message.DeviceRequest(l_BArray.Text);
							
							
							m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);
							
							// The cashier display is the only target whose reply carries extra
							// fields: a menu choice, a confirmation code or a confirmation result,
							// depending on Command.
							if(l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
							{
								
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);
							
								
								// New event arguments are built per request; the handler's changes
								// to Success and DeviceResponseInBoolean are read back after the
								// call.
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnCashierDisplay(l_ManagerEventArgs);
							
							
                                // All three reply fields stay null unless the matching command
                                // sets one. For example, a GetChar reply carries only the
                                // confirmation code.
                                string l_OutputBool = null;
                                string l_ConfirmationCode = null;
                                string l_ConfirmationResult = null;
							
							 	// Scripted menu answers by call count: i = 0 answers "2", i = 1
							 	// answers "2", i = 2 answers "1", and i = 3 inspects the menu
							 	// text. Once i reaches 4, further GetMenu requests are answered
							 	// with a null choice.
							 	if(l_DeviceRequest.Command == "GetMenu") {
									if (i == 0) {
										l_OutputBool = "2"; 
										i++;
									} else if (i == 1) {
										l_OutputBool = "2";
										i++;
									} else if (i == 2) {
										l_OutputBool = "1";
										i++;
									} else if (i == 3) {     
							
										// Fourth menu: looks for any of the listed labels directly
										// after a '>' in the menu XML, so the label must begin an
										// element's text. A match answers "1" and advances i.
										if(l_DeviceRequest.OutputXML.IndexOf(">ACTIVER TERMINAL") != -1 || 
							           	   l_DeviceRequest.OutputXML.IndexOf(">TERMINAL AKTIVIEREN") != -1 ||
							           	   l_DeviceRequest.OutputXML.IndexOf(">ATTIVARE TERMINALE") != -1 ||
							           	   l_DeviceRequest.OutputXML.IndexOf(">ATTIVARA TERMINALE") != -1 ||
							           	   l_DeviceRequest.OutputXML.IndexOf(">ACTIVATE TERMINAL") != -1 ||
							           	   l_DeviceRequest.OutputXML.IndexOf(">DAGOPENING") != -1) {
											l_OutputBool = "1";
											i++;
										} else {
											
											// No label matched: an AbortRequest with the same
											// request ID goes out on channel 0. The reply to this
											// device request is still sent on channel 1 below,
											// with a null menu choice. Because i is not advanced,
											// a later GetMenu repeats this check.
											l_ServiceRequest = new RALSALIA.OPI.Message.ServiceRequest(WorkstationID, l_RequestID.ToString(), "AbortRequest", LanguageCode, "0", PrinterStatus, null);
											l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value);
											
											// Marks that activation is being abandoned; the
											// Channel0ResponseReceived branch keeps this value
											// when the terminal then answers Success.
											l_OverallResult = "AlreadyActivated";
										}
									}	 
								} else if(l_DeviceRequest.Command == "GetChar") {
						
					
									// The value to hash is the merchant password followed directly
									// by the terminal's unpredictable number, so each challenge
									// gives a different digest.
									l_MOTOCHAR = (m_MerchantPassword) + l_DeviceRequest.UnpredictableNumber;
								
									l_BArray1 = new ByteArray(l_MOTOCHAR);
								
									// SHA-256 always yields 32 bytes, whatever the input length; a
									// new hasher instance is created for each GetChar request.
									l_MOTOCHAR0Hash = System.Security.Cryptography.SHA256.Create().ComputeHash(l_BArray1.Value);
								
									l_MOTOCHAR1 = "";
								
									// Each byte becomes two uppercase hex digits, so the code is
									// 64 characters. For example, byte 0x0A gives "0A" and byte
									// 255 gives "FF".
									for(j = 0; j < l_MOTOCHAR0Hash.Length; j++)
									{
										l_MOTOCHAR1 = l_MOTOCHAR1 + l_MOTOCHAR0Hash[j].ToString("X2");
									}
                                    l_ConfirmationCode = l_MOTOCHAR1;
								} else if(l_DeviceRequest.Command == "GetConfirmation") {
						
									// Takes the boolean the cashier-display handler placed in the
									// event arguments and sends its lower-cased string form, so a
									// value printing as True is sent as true.
									l_MOTOCONFIRM_Key = l_ManagerEventArgs.DeviceResponseInBoolean.ToString().ToLower();
                                    l_ConfirmationResult = l_MOTOCONFIRM_Key;
								}
							
								// The handler's Success flag sets the overall, output and input
								// result fields together; there is no mixed outcome.
								if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                										"Success", l_DeviceRequest.OutDeviceTarget, "Success", l_DeviceRequest.InDeviceTarget, "Success", 
                                                                        l_OutputBool, l_ConfirmationCode, l_ConfirmationResult);
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure", l_DeviceRequest.InDeviceTarget, "Failure", 
                                                                        l_OutputBool, l_ConfirmationCode, l_ConfirmationResult);
								}
							
								// Device replies go back on channel 1, the channel the request
								// arrived on; channel 0 is kept for the service request and
								// response.
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
						
							} 
							
							else if(l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
							{
								
								// Customer display and the branches below follow one pattern:
								// raise the target's handler, then send the short DeviceResponse
								// with Success or Failure taken from the handler. No menu, code or
								// confirmation fields are involved.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);
							
								
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnCustomerDisplay(l_ManagerEventArgs);
							
								if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								// Sent whatever Success is, so the terminal always receives a
								// reply to this request.
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							else if(l_DeviceRequest.OutDeviceTarget == "Printer") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);
							
								
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								// The printer handler decides the result; the printed content
								// stays in the request text passed to it.
								OnPrinter(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							
							else if(l_DeviceRequest.OutDeviceTarget == "JournalPrinter") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);
							
							
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								// The journal printer is handled exactly like the printer, through
								// its own event.
								OnJournalPrinter(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							
							else if(l_DeviceRequest.OutDeviceTarget == "E-Journal") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);
							
								
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								// The target string matches "E-Journal" with its hyphen, exactly
								// as written.
								OnEJournal(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							else if(l_DeviceRequest.OutDeviceTarget == "DeliveryBox") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);
							
						
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								// The delivery box uses the same short reply as the other
								// non-cashier targets.
								OnDeliveryBox(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
								
							else {
								
								// Any target not matched above ends here and is logged at the
								// higher level; OnUnknown still decides Success or Failure, so the
								// terminal gets an answer.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2); 
							
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
							 	OnUnknown(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);					    
							}
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent) { 
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);  
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived) {    
				    		
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);   
						

							// A response on channel 0 ends the dialogue. Both paths below leave
							// the loop, so l_TimeOut stays above 0 and the timeout check does not
							// fire.
							l_ServiceResponse = new RALSALIA.OPI.Message.ServiceResponse(l_BArray.Text);
							
							
							// After an AbortRequest, a Success from the terminal only confirms the
							// abort, so AlreadyActivated is kept instead of being overwritten with
							// Success.
							if((l_OverallResult == "AlreadyActivated") && (l_ServiceResponse.OverallResult == "Success"))
							{
								break;
							}
							
							// In every other case, the terminal's own OverallResult becomes the
							// activation result.
							l_OverallResult = l_ServiceResponse.OverallResult;
						
							break;
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error) { 
						
				    		// The Error status is only logged. The loop keeps waiting, and the
				    		// budget was already refreshed because data arrived.
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);  
						}     
						
						else {
							
						  	m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
						}
						
			     	}	 
				    
					// Logged on every pass, including empty waits, so the log shows the budget
					// counting down.
					m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);
				} 
				
				// Only a loop that ran out of budget ends with exactly 0. A budget of 0 or less to
				// start with ends at -1 and is not reported as a timeout.
				if(l_TimeOut == 0) {  
					
			    	m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended (v9) - Flow has timed out", true, 2);
					
					l_OverallResult = "FlowTimedOut";
				}
			
			}
			
			}
			finally
			{
			// Runs on normal exit, after a break and on exceptions thrown inside the loop, so the
			// connection is handed back in each of these cases.
			CloseCommunicationChannel(l_TCPCommunication);
			}
			
			
			m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended (v9) - Result = " + l_OverallResult, true, 2);
				
				// The returned response reports RequestType StartMenu even when an AbortRequest
				// was sent during the flow.
				return new RALSALIA.OPI.Message.ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
	                                      						"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_OverallResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	                                      						"</ServiceResponse>\r\n"); 
		}
		#endregion
		
		#region RequestV10  ServiceRequest / DeviceResponseEx Flow
		/// <summary>
		/// Version 10 activation, the same dialogue as version 9 with three differences. It writes
		/// no start log entry, logs ConnectionError as Info, and answers the fourth GetMenu with
		/// "1" without inspecting the menu text or aborting.
		/// </summary>
		private RALSALIA.OPI.Message.ServiceResponse StartActivationFlowV10(string WorkstationID, string LanguageCode, string PrinterStatus) {
			string l_OverallResult = "Error";
			
			TCPCommunication        l_TCPCommunication; 
			
			int                     l_RequestID;			
			RALSALIA.OPI.Message.ServiceRequest       l_ServiceRequest;
			RALSALIA.OPI.Message.ServiceResponse      l_ServiceResponse;
			RALSALIA.OPI.Message.DeviceRequest        l_DeviceRequest;
			RALSALIA.OPI.Message.DeviceResponse       l_DeviceResponse;
			FlowManagerEventArgs    l_ManagerEventArgs; 
			ByteArray               l_BArray;
			
			int                    i;            
			int                    j;
			int                    l_TimeOut;
			
			string l_MOTOCHAR;
			ByteArray l_BArray1;
			byte[] l_MOTOCHAR0Hash;
			string l_MOTOCHAR1;
			
	
			string l_MOTOCONFIRM_Key;
		
			// Same per-call connection as version 9; it is closed in the finally block further
			// down.
			l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP); 
			
			
			// The single request ID is shared by the request and the returned response.
			l_RequestID             = GetNextRequestID();
		
			
						
			try
			{
   
				// Channel setup failure returns ConnectionError before any request is sent.
				l_TCPCommunication.InitializeChannels(); 
			}
			
			catch {
				
				l_OverallResult = "ConnectionError";
				
		  		// Unlike version 9, this failure is logged with the Info event type.
		  		m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_OverallResult, true, 2);
				
				return new RALSALIA.OPI.Message.ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
	                                      						"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_OverallResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	                                      						"</ServiceResponse>\r\n");
				
			}
			
								
			// Identical StartMenu request to version 9.
			l_ServiceRequest = new RALSALIA.OPI.Message.ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern"); 
			
		
			i = 0;
			
			try
			{
			// A failed send skips the loop, so the result stays Error.
			if(l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value)) {
				
				l_TimeOut = m_TimeOutGetMenu;
				
				// Same budget rule as version 9: a budget of N allows N-1 consecutive empty waits
				// before the loop exits at 0.
				while(--l_TimeOut > 0)
				{ 
					l_BArray = new ByteArray(l_TCPCommunication.WaitDataFromChannels());
					
					if(l_BArray.Length > 0) {
						
						
						// The budget refreshes to m_TimeOut on every non-empty message.
						l_TimeOut = m_TimeOut;
						
						
				
						if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle) {
							
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);  
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady) {
						
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);  
						} 
					
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent) {
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);  
						} 
					
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived) { 
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);  
							
							
						
							// Parsed from the text received on channel 1; its fields are echoed
							// back in the reply.
							l_DeviceRequest = new RALSALIA.OPI.Message.DeviceRequest(l_BArray.Text);
							
							
							m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);
							
							if(l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
							{
								
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);
							
								
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnCashierDisplay(l_ManagerEventArgs);
							
							
                                string l_OutputBool = null;
                                string l_ConfirmationCode = null;
                                string l_ConfirmationResult = null;
							
							 	// Scripted menu choices here are "2", "2", "1", "1" for the first
							 	// four GetMenu requests; from the fifth on the choice is null.
							 	if(l_DeviceRequest.Command == "GetMenu") {
									if (i == 0) {
										l_OutputBool = "2"; 
										i++;
									} else if (i == 1) {
										l_OutputBool = "2";
										i++;
									} else if (i == 2) {
										l_OutputBool = "1";
										i++;
									} else if (i == 3) {     
							
										// The fourth answer is unconditional here, so this variant
										// never sends an AbortRequest and never produces
										// AlreadyActivated.
										l_OutputBool = "1";
										i++;
									}	 
								} else if(l_DeviceRequest.Command == "GetChar") {
						
					
									// The challenge answer is built the same way as in version 9:
									// password followed by the unpredictable number, then SHA-256
									// rendered as 64 uppercase hex characters.
									l_MOTOCHAR = (m_MerchantPassword) + l_DeviceRequest.UnpredictableNumber;
								
									l_BArray1 = new ByteArray(l_MOTOCHAR);
								
									l_MOTOCHAR0Hash = System.Security.Cryptography.SHA256.Create().ComputeHash(l_BArray1.Value);
								
									l_MOTOCHAR1 = "";
								
									// Two hex digits per digest byte. For example, 0x0A becomes
									// "0A".
									for(j = 0; j < l_MOTOCHAR0Hash.Length; j++)
									{
										l_MOTOCHAR1 = l_MOTOCHAR1 + l_MOTOCHAR0Hash[j].ToString("X2");
									}
                                    l_ConfirmationCode = l_MOTOCHAR1;
								} else if(l_DeviceRequest.Command == "GetConfirmation") {
						
									// Lower-cased string form of the handler's boolean, such as
									// "true" or "false".
									l_MOTOCONFIRM_Key = l_ManagerEventArgs.DeviceResponseInBoolean.ToString().ToLower();
                                    l_ConfirmationResult = l_MOTOCONFIRM_Key;
								}
							
								// One Success flag from the handler sets all three result fields
								// of the cashier-display reply.
								if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                										"Success", l_DeviceRequest.OutDeviceTarget, "Success", l_DeviceRequest.InDeviceTarget, "Success", 
                                                                        l_OutputBool, l_ConfirmationCode, l_ConfirmationResult);
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure", l_DeviceRequest.InDeviceTarget, "Failure", 
                                                                        l_OutputBool, l_ConfirmationCode, l_ConfirmationResult);
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
						
							} 
							
							else if(l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
							{
								
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);
							
								
								// The remaining targets use the short reply built from the
								// handler's Success flag, exactly as in version 9.
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnCustomerDisplay(l_ManagerEventArgs);
							
								if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							else if(l_DeviceRequest.OutDeviceTarget == "Printer") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);
							
								
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnPrinter(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							
							else if(l_DeviceRequest.OutDeviceTarget == "JournalPrinter") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);
							
							
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnJournalPrinter(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							
							else if(l_DeviceRequest.OutDeviceTarget == "E-Journal") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);
							
								
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnEJournal(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
							else if(l_DeviceRequest.OutDeviceTarget == "DeliveryBox") {
							
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);
							
						
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
								OnDeliveryBox(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);   
							} 
							
								
							else {
								
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2); 
							
								l_ManagerEventArgs = new FlowManagerEventArgs(l_BArray.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0M, "", false); 
							 	// Unmatched targets still receive a reply, decided by the
							 	// OnUnknown handler.
							 	OnUnknown(l_ManagerEventArgs);
							
							 	if(l_ManagerEventArgs.Success) {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
                                    										"Success", l_DeviceRequest.OutDeviceTarget, "Success");
								} else {
							    	l_DeviceResponse = new RALSALIA.OPI.Message.DeviceResponse(l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID, l_DeviceRequest.RequestType, 
										                                "Failure", l_DeviceRequest.OutDeviceTarget, "Failure");
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);					    
							}
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent) { 
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);  
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived) {    
				    		
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);   
						

							// The terminal's response on channel 0 ends the loop through one of
							// the breaks below.
							l_ServiceResponse = new RALSALIA.OPI.Message.ServiceResponse(l_BArray.Text);
							
							
							// Nothing in this method sets AlreadyActivated, so this condition does
							// not match and the terminal's OverallResult is copied.
							if((l_OverallResult == "AlreadyActivated") && (l_ServiceResponse.OverallResult == "Success"))
							{
								break;
							}
							
							l_OverallResult = l_ServiceResponse.OverallResult;
						
							break;
						} 
						
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error) { 
						
				    		m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);  
						}     
						
						else {
							
						  	m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
						}
						
			     	}	 
				    
					m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);
				} 
				
				// As in version 9, an exact 0 marks a loop that ran out of budget.
				if(l_TimeOut == 0) {  
					
			    	m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Flow has timed out", true, 2);
					
					l_OverallResult = "FlowTimedOut";
				}
			
			}
			
			}
			finally
			{
			// The connection is closed on every exit from the try block, whether by normal
			// completion, a break or an exception.
			CloseCommunicationChannel(l_TCPCommunication);
			}
			
			
			m_EP.WriteEvent(EventPad.EventType.Info, "Activation ended - Result = " + l_OverallResult, true, 2);
				
				// Built by hand like the version 9 result, with RequestType StartMenu and the
				// final result code.
				return new RALSALIA.OPI.Message.ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + 
	                                      						"<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" + l_OverallResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" + 
	                                      						"</ServiceResponse>\r\n");  
		}
		#endregion

	

		#region Deactivation Flow

		/// <summary>
		/// Convenience overload for deactivation that takes the enum types instead of strings.
		/// </summary>
		public RALSALIA.OPI.Message.ServiceResponse StartDeactivationFlow( string WorkstationID, 
																		LanguageCode LanguageCode, 
            												    		PrinterStatus PrinterStatus) {
			// ToString sends the enum member names as the language and printer-status values.
			return StartDeactivationFlow(WorkstationID, LanguageCode.ToString(), PrinterStatus.ToString());
		}
		#endregion
		

		#endregion
		
	}
}
