/*
 * Runs one card service exchange with a payment terminal over a new TCPCommunication and returns
 * the terminal's CardServiceResponse. The two public StartCardServiceFlow overloads differ only in
 * whether a ReferenceNumber is passed, and both forward to _StartCardServiceFlow with ReprintAuto
 * false. That method uses the shared m_Busy flag to allow only one flow at a time, opens the
 * channels and sends the request on channel 0. It then loops on WaitDataFromChannels: device
 * requests arriving on channel 1 are raised as events and answered on channel 1, and a pending
 * abort is sent on channel 0. The loop ends on the final channel 0 response or when its countdown
 * runs out. StartServiceFlow turns typed arguments into strings for another overload.
 */
using System;
using RALSALIA.OPI.Message;
using System.Net.Sockets;

namespace RALSALIA.OPI
{
	public partial class FlowManager
	{
		#region Public members

		/// <summary>
		/// Overload without a reference number. It forwards every argument unchanged, sets
		/// ReferenceNumber to null and ReprintAuto to false, so every device request during the
		/// flow is raised as an event. TotalAmount is text in the current culture's decimal format
		/// and is converted inside _StartCardServiceFlow.
		/// </summary>
		public CardServiceResponse StartCardServiceFlow(	string		WorkstationID
															, string	RequestType
															, string	LanguageCode
															, string	TrxReferenceNumber
															, string	ShiftNumber
															, string	ClerkID
															, string	PrinterStatus
															, string	JournalPrinterStatus
															, string	EJournalStatus
															, string	PrinterTicketHeader1
															, string	PrinterTicketHeader2
															, string	PrinterTicketHeader3
															, string	PrinterTicketHeader4
															, string	PrinterTicketHeader5
															, string	PrinterTicketFooter1
															, string	PrinterTicketFooter2
															, string	PrinterTicketFooter3
															, string	PrinterTicketFooter4
															, string	PrinterTicketFooter5
															, string	Currency
															, string	TotalAmount
															, string[]	CardCircuit
														)
		{
			CardServiceResponse l_csResponse = _StartCardServiceFlow(	WorkstationID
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
																		, CardCircuit
																		, false
																	);
			
			return l_csResponse;
		}

		/// <summary>
		/// Same as the overload above, but ReferenceNumber reaches the CardServiceRequest. The
		/// abort request that the wait loop may send still carries null in its place.
		/// </summary>
		public CardServiceResponse StartCardServiceFlow(	string		WorkstationID
															, string	RequestType
															, string	ReferenceNumber
															, string	LanguageCode
															, string	TrxReferenceNumber
															, string	ShiftNumber
															, string	ClerkID
															, string	PrinterStatus
															, string	JournalPrinterStatus
															, string	EJournalStatus
															, string	PrinterTicketHeader1
															, string	PrinterTicketHeader2
															, string	PrinterTicketHeader3
															, string	PrinterTicketHeader4
															, string	PrinterTicketHeader5
															, string	PrinterTicketFooter1
															, string	PrinterTicketFooter2
															, string	PrinterTicketFooter3
															, string	PrinterTicketFooter4
															, string	PrinterTicketFooter5
															, string	Currency
															, string	TotalAmount
															, string[]	CardCircuit
														)
		{
			CardServiceResponse l_csResponse = _StartCardServiceFlow(	WorkstationID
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
																		, CardCircuit
																		, false
																	);

			return l_csResponse;
		}

		/// <summary>
		/// Core flow. A call that does not throw returns either a locally built response with
		/// OverallResult Busy, ConnectionError or FlowTimedOut, or the terminal's final reply
		/// re-parsed from its XML. When ReprintAuto is true, no On... event is raised for device
		/// requests or channel 0 replies, and each request is treated as successful. When it is
		/// false, the handlers set FlowManagerEventArgs.Success, and for DeliveryBox also Busy and
		/// DeliveredAmount; these values choose the DeviceResponse that is sent back.
		/// </summary>
		private CardServiceResponse _StartCardServiceFlow(	string		WorkstationID
															, string	RequestType
															, string	ReferenceNumber
															, string	LanguageCode
															, string	TrxReferenceNumber
															, string	ShiftNumber
															, string	ClerkID
															, string	PrinterStatus
															, string	JournalPrinterStatus
															, string	EJournalStatus
															, string	PrinterTicketHeader1
															, string	PrinterTicketHeader2
															, string	PrinterTicketHeader3
															, string	PrinterTicketHeader4
															, string	PrinterTicketHeader5
															, string	PrinterTicketFooter1
															, string	PrinterTicketFooter2
															, string	PrinterTicketFooter3
															, string	PrinterTicketFooter4
															, string	PrinterTicketFooter5
															, string	Currency
															, string	TotalAmount
															, string[]	CardCircuit
															, bool		ReprintAuto
														)
		{
			CardServiceRequest		l_CardServiceRequest;
			CardServiceResponse		l_CardServiceResponse;
			DeviceRequest			l_DeviceRequest;
			DeviceResponse			l_DeviceResponse;
			// Holds each read from the channels and is overwritten on every pass of the wait loop.
			ByteArray				l_baRequestResult;
			
			// Stays Error unless the final channel 0 response replaces it with that response's
			// XML. If the first SendDataToChannel0 returns false, the loop is skipped and this
			// plain text Error is what the closing code hands to the CardServiceResponse
			// constructor.
			string					l_sFlowResult ="Error";

			// A new connection object is made for each flow from the shared address, ports and
			// event pad. The timeout, exception and normal-end paths below close it through
			// CloseCommunicationChannel.
			TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0a, m_IPPort1a, m_EP);
			
			int				l_RequestID;
			int				l_TimeOut;

			// The ID is drawn before the busy check, so a call rejected as Busy also uses up one
			// and reports it in its RequestID attribute.
			l_RequestID = GetNextRequestID();
			
			// Runs before m_Busy is examined, so it executes on every call, including a call that
			// is answered with Busy.
			ClearAbortFlags();

			m_EP.WriteEvent(EventPad.EventType.Info, "CardService flow started", true, 2);

			// While another flow holds m_Busy, the call returns at once with OverallResult Busy.
			// It echoes WorkstationID, the new RequestID, RequestType, LanguageCode, Currency and
			// TotalAmount into an empty Terminal element and a Tender element. m_Busy is not
			// touched here because it belongs to the flow that is already running.
			if (m_Busy)
			{
				l_sFlowResult = "Busy";
				
				m_EP.WriteEvent(EventPad.EventType.Info, "CardService flow ended - Result = " + l_sFlowResult, true, 2);
				// The reply is written as literal XML text and parsed by the CardServiceResponse
				// constructor. The same shape is repeated for ConnectionError and FlowTimedOut and
				// differs only in the OverallResult value.
				return new CardServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
														+ "<CardServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"" + RequestType + "\" OverallResult=\"" + l_sFlowResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"
														+ "  <Terminal>\r\n"
														+ "  </Terminal>\r\n"
														+ "  <Tender LanguageCode=\"" + LanguageCode + "\">\r\n"
														+ "    <TotalAmount Currency=\"" + Currency + "\">" + TotalAmount + "</TotalAmount>\r\n"
														+ "  </Tender>\r\n"
														+ "</CardServiceResponse>\r\n");
			}

			// Set before any network work. Every later return, and the catch around the exchange,
			// clear it again.
			m_Busy = true;

			try
			{
				// If opening the channels throws, the exception is not passed on but turned into a
				// ConnectionError reply. m_Busy is released before returning so that a later call
				// can start.
				l_TCPCommunication.InitializeChannels();
			}
			catch
			{
				l_sFlowResult = "ConnectionError";
					
				m_EP.WriteEvent(EventPad.EventType.Info, "CardService flow ended - Result = " + l_sFlowResult, true, 2);
				m_Busy = false;
				return new CardServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
												+ "<CardServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"" + RequestType + "\" OverallResult=\"" + l_sFlowResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"
												+ "  <Terminal>\r\n"
												+ "  </Terminal>\r\n"
												+ "  <Tender LanguageCode=\"" + LanguageCode + "\">\r\n"
												+ "    <TotalAmount Currency=\"" + Currency + "\">" + TotalAmount + "</TotalAmount>\r\n"
												+ "  </Tender>\r\n"
												+ "</CardServiceResponse>\r\n");
			}

			// A CardDetection request carries a zero amount whatever the caller passed. The
			// overwritten TotalAmount is also what the timeout reply shows and what a DeliveryBox
			// request parses.
			if( RequestType ==CardServiceRequestType.CardDetection.ToString() )
			{
				TotalAmount = "0.00";
			}

			// The request ID is the one drawn at the start. The amount is rewritten with a dot as
			// decimal separator: under a culture whose separator is a comma, 12,50 becomes 12.50,
			// while under a dot culture Replace changes nothing. Only the copy sent here is
			// rewritten; the TotalAmount variable keeps the caller's format.
			l_CardServiceRequest = new CardServiceRequest(	WorkstationID
															, l_RequestID.ToString()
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
															, TotalAmount.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".")
															, CardCircuit
															);

			// Any exception raised while sending, waiting, parsing or handling a message inside
			// this block reaches the catch at the end. The catch closes the connection, clears
			// m_Busy and rethrows.
			try
			{
			// The wait loop runs only when the request was sent. Otherwise control drops to the
			// closing code with l_sFlowResult still Error.
			if (l_TCPCommunication.SendDataToChannel0 (new ByteArray(l_CardServiceRequest.XMLData).Value))
			{
				// The first wait uses the budget for the initial device request. The first
				// non-empty read switches to m_TimeOut.
				l_TimeOut = m_TimeOutInitialDeviceRequest;

				// The count is decremented first, and the body runs while the result is above
				// zero. Starting at 3, the body runs with 2 and 1, and the decrement to 0 ends the
				// loop, so N gives N-1 passes without data. Each non-empty read resets the count,
				// so the limit applies to consecutive empty waits. A break on the final response
				// leaves the count above zero, and this is how the check after the loop tells a
				// timeout apart.
				while ((l_TimeOut = l_TimeOut-1)>0)
				{
					// Each pass blocks in WaitDataFromChannels. Wrapping the bytes gives Length
					// and Text, and CommunicationStatus read afterwards tells which channel and
					// step the data belongs to.
					l_baRequestResult = new ByteArray(l_TCPCommunication.WaitDataFromChannels());

					// An empty read only counts down. A pending abort is considered only in that
					// case, in the else branch below.
					if (l_baRequestResult.Length > 0)
					{
						l_TimeOut = m_TimeOut;

						// These states need no action and are only logged. The pass still counts
						// as activity because the countdown was already reset above.
						if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Idle", true, 0);
						}
						else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.ChannelsReady)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication.TCPCommunicationStatus.ChannelsReady", true, 0);
						}
						else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0RequestSent)
						{
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0RequestSent", true, 0);
						}
						else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived)
						{
							// The terminal asks the POS to operate a device. The text is parsed
							// into a DeviceRequest and dispatched on OutDeviceTarget by exact,
							// case-sensitive string comparison. Each branch answers with one
							// DeviceResponse on channel 1 that echoes WorkstationID, RequestID,
							// RequestType and the target.
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

							l_DeviceRequest = new DeviceRequest(l_baRequestResult.Text);
							
							m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

							// Unlike the other targets, the reply here comes from
							// GetDeviceResponse, built from the request and the handler's event
							// args, and not from a local Success/Failure choice.
							if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay" )
							{
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																									);
								// ReprintAuto skips the handler and marks the request as handled.
								// Both public overloads in this file pass false, so through them
								// the handler always runs.
								if (!ReprintAuto)
								{
									OnCashierDisplay(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								l_DeviceResponse = GetDeviceResponse(l_DeviceRequest, l_FlowManagerEventArgs);

								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
							else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay" )
							{
								// The handler reports its outcome in Success. The reply's two
								// result fields are then both Success or both Failure, and all
								// optional fields are null.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																									);
								if (!ReprintAuto)
								{
									OnCustomerDisplay(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								if (l_FlowManagerEventArgs.Success)
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Success"
										, l_DeviceRequest.OutDeviceTarget
										, "Success"
										, null
										, null
										, null
										, null
										, null);
								}
								else
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Failure"
										, l_DeviceRequest.OutDeviceTarget
										, "Failure"
										, null
										, null
										, null
										, null
										, null);
								}

								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
							else if (l_DeviceRequest.OutDeviceTarget == "Printer")
							{
								// Printer, JournalPrinter and E-Journal follow the same pattern as
								// CustomerDisplay: each raises its own event and maps Success to a
								// Success or Failure reply.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																										);
								if (!ReprintAuto)
								{
									OnPrinter(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								if (l_FlowManagerEventArgs.Success)
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Success"
										, l_DeviceRequest.OutDeviceTarget
										, "Success"
										, null
										, null
										, null
										, null
										, null);
								}
								else
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Failure"
										, l_DeviceRequest.OutDeviceTarget
										, "Failure"
										, null
										, null
										, null
										, null
										, null);
								}

								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
							else if(l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
							{
								// Same Success/Failure mapping as the printer branch, raised
								// through OnJournalPrinter.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																									);

								if (!ReprintAuto)
								{
									OnJournalPrinter(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								if (l_FlowManagerEventArgs.Success)
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Success"
										, l_DeviceRequest.OutDeviceTarget
										, "Success"
										, null
										, null
										, null
										, null
										, null);
								}
								else
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Failure"
										, l_DeviceRequest.OutDeviceTarget
										, "Failure"
										, null
										, null
										, null
										, null
										, null);
								}
							
								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
							else if(l_DeviceRequest.OutDeviceTarget == "E-Journal")
							{
								// The target name is matched with its hyphen, exactly as written.
								// The mapping is the same as in the printer branches.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																									);

								if (!ReprintAuto)
								{
									OnEJournal(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								if (l_FlowManagerEventArgs.Success)
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Success"
										, l_DeviceRequest.OutDeviceTarget
										, "Success"
										, null
										, null
										, null
										, null
										, null);
								}
								else
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Failure"
										, l_DeviceRequest.OutDeviceTarget
										, "Failure"
										, null
										, null
										, null
										, null
										, null);
								}

								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
							else if(l_DeviceRequest.OutDeviceTarget == "DeliveryBox")
							{
								// This branch uses a longer event-args constructor that also
								// carries TotalAmount as a decimal, so the handler knows how much
								// must be delivered. decimal.Parse reads TotalAmount in the
								// current culture: the caller's text, or 0.00 for CardDetection.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, false
																										, decimal.Parse(TotalAmount)
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																									);

								if (!ReprintAuto)
								{
									OnDeliveryBox(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								// The order of the checks matters. Busy from the handler comes
								// before Success. Next, a full delivery, where DeliveredAmount is
								// at least the total, is a plain Success. A partial delivery is a
								// Success that also reports Currency and the delivered amount.
								// Anything else is Failure. Example: total 10.00 and delivered 7.5
								// gives amount 7.50, while delivered 10 or 12 gives a plain
								// Success.
								if (l_FlowManagerEventArgs.Busy)
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Busy"
										, l_DeviceRequest.OutDeviceTarget
										, "Busy"
										, null
										, null
										, null
										, null
										, null);
								}
								else if (l_FlowManagerEventArgs.Success && l_FlowManagerEventArgs.DeliveredAmount >= decimal.Parse(TotalAmount))
								{
									// This success reply uses the 13-argument DeviceResponse
									// constructor with all optional fields null, the same form as
									// the Failure reply below.
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
																			, l_DeviceRequest.RequestID
																			, l_DeviceRequest.RequestType
																			, "Success"
																			, l_DeviceRequest.OutDeviceTarget
																			, "Success"
																			, null
																			, null
																			, null
																			, null
																			, null
																			, null
																			, null);
								}
								else if (l_FlowManagerEventArgs.Success && l_FlowManagerEventArgs.DeliveredAmount < decimal.Parse(TotalAmount))
								{
									// DeliveredAmount is formatted with at least one integer digit
									// and exactly two decimals, in the current culture. The
									// culture's separator is then swapped for a dot: 7.5 gives
									// 7,50 under a comma culture and ends as 7.50.
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Success"
										, l_DeviceRequest.OutDeviceTarget
										, "Success"
										, Currency
										, l_FlowManagerEventArgs.DeliveredAmount.ToString("#########0.00").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".")
										, null
										, null
										, null
										, null
										, null);
								}
								else
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Failure"
										, l_DeviceRequest.OutDeviceTarget
										, "Failure"
										, null
										, null
										, null
										, null
										, null
										, null
										, null);
								}

								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
							else
							{
								// Any other target, including null or a differently cased name,
								// goes to OnUnknown and is answered with the same Success/Failure
								// mapping as the display and printer targets.
								m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

								/* Signal event */
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, null
																										, null
																										, l_DeviceRequest
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																									);
								if (!ReprintAuto)
								{
									OnUnknown(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								if (l_FlowManagerEventArgs.Success)
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Success"
										, l_DeviceRequest.OutDeviceTarget
										, "Success"
										, null
										, null
										, null
										, null
										, null);
								}
								else
								{
									l_DeviceResponse = new DeviceResponse(	l_DeviceRequest.WorkstationID
										, l_DeviceRequest.RequestID
										, l_DeviceRequest.RequestType
										, "Failure"
										, l_DeviceRequest.OutDeviceTarget
										, "Failure"
										, null
										, null
										, null
										, null
										, null);
								}

								l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
							}
						}
						else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
						{
							// The acknowledgement of a channel 1 reply is only logged.
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
						}
						else if(l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
						{
							// A reply on channel 0 answers either the abort request sent from this
							// loop or, finally, the original card service request.
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);

							l_CardServiceResponse = new CardServiceResponse(l_baRequestResult.Text);
							
							// A reply to the abort goes to OnAbortResponse but does not end the
							// loop. The flow keeps waiting for the final response to the original
							// request, and this packet has already reset the countdown.
							if (l_CardServiceResponse.RequestType == CardServiceRequestType.AbortRequest.ToString())
							{
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, l_CardServiceResponse
																										, null
																										, null
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																										);

								if (!ReprintAuto)
								{
									OnAbortResponse(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}
							}
							else
							{
								FlowManagerEventArgs l_FlowManagerEventArgs = new FlowManagerEventArgs(	l_baRequestResult.Text
																										, l_CardServiceResponse
																										, null
																										, null
																										, false
																										, DeviceResponseInputType.None
																										, 0
																										, ""
																										, false
																										);
							
								if (!ReprintAuto)
								{
									OnFlowEnded(l_FlowManagerEventArgs);
								}
								else
								{
									l_FlowManagerEventArgs.Success = true;
								}

								// The final reply's XML becomes the flow result. After the break,
								// the connection is closed and the XML is parsed again into the
								// returned CardServiceResponse. l_TimeOut stays above zero, so the
								// timeout block is skipped.
								l_sFlowResult = l_CardServiceResponse.XMLData;

								break;
							}
						}
						else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
						{
							// A communication error is logged without leaving the loop. The flow
							// then ends through a later final response, the countdown reaching
							// zero, or an exception.
							m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
						}
						else
						{
							// Any status not matched above is logged as an error, and the loop
							// continues.
							m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
						}
					}
					else if (m_AbortRequested && !m_AbortProcessed)
					{
						// Reached only after an empty read. An abort requested from outside the
						// flow is sent on channel 0 as an AbortRequest with a fresh request ID, no
						// reference number and the same tender and printer data. m_AbortProcessed
						// is set only when the send succeeds, so a failed send is tried again on
						// the next empty pass and a successful one is never repeated.
						l_CardServiceRequest = new CardServiceRequest(	WorkstationID
																		, GetNextRequestID().ToString()
																		, CardServiceRequestType.AbortRequest.ToString()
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
																		, TotalAmount.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".")
																		, CardCircuit
																	);

						if (l_TCPCommunication.SendDataToChannel0 (new ByteArray(l_CardServiceRequest.XMLData).Value))
						{
							m_AbortProcessed = true;
						}
					}
					// Logged on every pass, whether data arrived or not.
					m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut.ToString(), true, 0);
				}

				// Only the loop's own exit leaves the count at exactly zero. After the timeout is
				// logged, the connection is closed, m_Busy is released and a FlowTimedOut reply is
				// built in the same shape as the Busy reply.
				if (l_TimeOut == 0)
				{
						m_EP.WriteEvent(EventPad.EventType.Info, "CardService flow ended - Flow has timed out", true, 2);

						CloseCommunicationChannel (l_TCPCommunication);

						l_sFlowResult = "FlowTimedOut";
					
						m_Busy = false;
						return new CardServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
														+ "<CardServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" + l_RequestID + "\" RequestType=\"" + RequestType + "\" OverallResult=\"" + l_sFlowResult + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"
														+ "  <Terminal>\r\n"
														+ "  </Terminal>\r\n"
														+ "  <Tender LanguageCode=\"" + LanguageCode + "\">\r\n"
														+ "    <TotalAmount Currency=\"" + Currency + "\">" + TotalAmount + "</TotalAmount>\r\n"
														+ "  </Tender>\r\n"
														+ "</CardServiceResponse>\r\n");
				}
			}
			}
			catch
			{
				// The connection and the busy flag are released before the exception goes on to
				// the caller, so a failed flow does not block later ones.
				CloseCommunicationChannel (l_TCPCommunication);
				m_Busy = false;
				throw;
			}

			// Reached after the final response, or when the first send returned false and the loop
			// never ran.
			CloseCommunicationChannel (l_TCPCommunication);

			m_EP.WriteEvent(EventPad.EventType.Info, "CardService flow ended - Result = " + l_sFlowResult, true, 2);

			m_Busy = false;

			// l_sFlowResult is the final response's XML, or Error when the request was never sent.
			return new CardServiceResponse(l_sFlowResult);
		}

		/// <summary>
		/// Typed form: each enum and the int shift number are turned into their ToString text and
		/// passed to the string overload of StartServiceFlow. The enum values therefore travel as
		/// their member names.
		/// </summary>
		public ServiceResponse StartServiceFlow(string WorkstationID, ServiceRequestType RequestType, LanguageCode LanguageCode, int ShiftNumber, PrinterStatus PrinterStatus, Target Target)
		{
			return StartServiceFlow(WorkstationID, RequestType.ToString(), LanguageCode.ToString(), ShiftNumber.ToString(), PrinterStatus.ToString(), Target.ToString());
		}
		#endregion
    }
}
