/*
 * Runs request and response exchanges with a terminal over a pair of TCP channels. A service
 * request goes out on channel 0. Device requests that arrive on channel 1 during the exchange are
 * handed to the matching On... hook and answered on channel 1. The exchange ends when a final
 * service response arrives on channel 0, or when a counter of waits runs out. StartServiceFlow
 * sends caller-supplied fields and uses the shared m_Busy flag to refuse overlapping runs, while
 * StartGetStatusFlow sends a fixed GetStatus request without that guard. Each run builds its own
 * TCPCommunication, draws an id from GetNextRequestID and reports most failures as a locally built
 * ServiceResponse whose OverallResult names the outcome.
 */
using System;
using System.Xml.Schema;
using System.Net.Sockets;
using RALSALIA.OPI.Message;

namespace RALSALIA.OPI{
  // *************************************************************************
  // * Class FlowManager
  // *************************************************************************
  public partial class FlowManager {

    /// <summary>
    /// Sends one service request built from the caller's fields and drives the exchange until the
    /// terminal's final answer. It returns that answer parsed as a ServiceResponse, or a locally
    /// built one whose OverallResult is Busy, ConnectionError or FlowTimedOut. Device requests that
    /// arrive in the meantime are routed by OutDeviceTarget to a hook and answered before waiting
    /// resumes. Only one such flow runs at a time on an instance, and m_Busy enforces this. The
    /// flag is cleared again on the init-failure, rethrow, timeout and normal exits that follow its
    /// being set.
    /// </summary>
    public ServiceResponse StartServiceFlow(string WorkstationID, string RequestType, string LanguageCode, string ShiftNumber, string PrinterStatus, string Target){

      // The initial Error is overwritten at once. ConnectionError is what remains when the request
      // cannot be sent on channel 0 or the wait budget starts at zero or below. A final answer
      // replaces it with that answer's XML, and a timeout replaces it with FlowTimedOut.
      string l_Result = "Error";
      // Default business result
      l_Result = "ConnectionError";

      // These are assigned afresh for each message inside the loop, so nothing parsed from one
      // message carries over into the handling of the next.
      ServiceRequest l_ServiceRequest;
      ServiceResponse l_ServiceResponse;
      DeviceRequest l_DeviceRequest;
      DeviceResponse l_DeviceResponse;
      // This wraps the raw bytes read from the channels. Its Length tells whether anything
      // arrived, and its Text is what the XML constructors parse.
      ByteArray l_ByteArray;

      // A new connection object is made for every flow from the instance's address, the two port
      // fields and the event pad used for logging. No channel is opened until InitializeChannels
      // runs, and CloseCommunicationChannel is applied to this object on the exits below.
      TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b,m_EP);

      // Get nextRequestID
      int l_RequestID = GetNextRequestID();
      // The id has already been drawn at this point, before the busy check. A call that is turned
      // away as Busy therefore still consumes an id and reports it in its reply.
      m_EP.WriteEvent(EventPad.EventType.Info,"Service flow started",true,2);

      // This refuses a second flow while one is running on this instance: the reply is built
      // locally and nothing is sent. m_Busy is left alone here because this call never set it.
      // Clearing it would drop the running flow's guard and let a third call start alongside it.
      if (m_Busy==true){
        l_Result="Busy";
        m_EP.WriteEvent(EventPad.EventType.Info,"Service flow ended - Result = "+l_Result,true,2);
        // The Busy reply is a minimal ServiceResponse document in the IXRetail namespace. It
        // echoes the caller's WorkstationID and RequestType with the drawn id, so callers can
        // parse it the same way as a real terminal answer.
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                   "<ServiceResponse WorkstationID=\""+WorkstationID+
                                   "\" RequestID=\""+l_RequestID+
                                   "\" RequestType=\""+RequestType+
                                   "\" OverallResult=\""+l_Result+
                                   "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                   "</ServiceResponse>\r\n");
      } else {
        // The flag is set only after the check passes. Every later return in this method, and the
        // rethrow path, puts it back to false.
        m_Busy=true;
      }

      try {
        // This opens both channels. Any exception here is taken to mean the terminal is not
        // reachable and becomes a ConnectionError reply instead of propagating to the caller.
        l_TCPCommunication.InitializeChannels();
      } catch (Exception e) {
        l_Result = "ConnectionError";
        m_EP.WriteEvent(EventPad.EventType.Info,"Service flow ended - Result = "+l_Result,true, 2);
        // The flag is released before returning, so the next call is not refused as Busy because
        // of a connection that never opened.
        m_Busy = false;
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                    "<ServiceResponse WorkstationID=\""+WorkstationID+
                                    "\" RequestID=\""+l_RequestID+
                                    "\" RequestType=\""+RequestType+
                                    "\" OverallResult=\""+l_Result+
                                   "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                    "</ServiceResponse>\r\n");
      }
      
      // The request id is passed as text. Every locally built reply in this method echoes the same
      // number, so a caller sees one id whichever way the flow ends.
      l_ServiceRequest = new ServiceRequest(WorkstationID,
                                            l_RequestID.ToString(),
                                            RequestType,
                                            LanguageCode,
                                            ShiftNumber,
                                            PrinterStatus,
                                            Target);
      
      // The wait loop is entered only if channel 0 accepts the request. A false result skips
      // straight to closing the channels, and the method ends with the ConnectionError reply.
      if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value)){
        // The budget before the first message comes from m_TimeOutInitialDeviceRequest. After any
        // non-empty message it is refilled from m_TimeOut instead. The two fields therefore govern
        // the wait for the first message and the gap between later ones, counted in consecutive
        // waits rather than in clock time.
        int l_TimeOut=m_TimeOutInitialDeviceRequest;
        // Any exception thrown while waiting, parsing or running a hook is caught below. The busy
        // flag and the channels are released there before the exception is rethrown.
        try {
        // The decrement happens before the test. With a budget of 5 the body runs with 4, 3, 2 and
        // 1 and the loop leaves with 0, which is the value the timeout test checks. A budget of 1
        // runs no wait at all and counts as a timeout. A budget of 0 or less leaves with a
        // negative value, skips the timeout branch and falls through to the ConnectionError reply.
        while ((--l_TimeOut)>0){   
          // This takes the next data from either channel. The CommunicationStatus read afterwards
          // tells which kind of message it was.
          l_ByteArray=new ByteArray(l_TCPCommunication.WaitDataFromChannels());
          // An empty read only spends one unit of the budget; nothing is dispatched for it.
          if (l_ByteArray.Length>0){
            // Any message refills the budget. A long exchange with many device requests therefore
            // keeps going as long as no gap exceeds m_TimeOut waits.
            l_TimeOut = m_TimeOut;
            // The status after the read selects the action. Only Channel1RequestReceived and
            // Channel0ResponseReceived do work; the other states are logged and the loop keeps
            // waiting.
            if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Idle){
              // The intermediate states are only written to the event pad; no reply is sent for
              // them and the budget has already been refilled.
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Idle",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.ChannelsReady){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunication.TCPCommunicationStatus.ChannelsReady",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel0RequestSent){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel0RequestSent",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel1RequestReceived",true,0);
              
              // This parses the raw text as a device request. Its WorkstationID, RequestID and
              // RequestType are copied unchanged into the reply built below, so the reply names
              // the request it answers.
              l_DeviceRequest = new DeviceRequest(l_ByteArray.Text);
              // The device request's own id is logged, which lets a device exchange be matched
              // with its reply in the event log.
              m_EP.WriteEvent(EventPad.EventType.Info,"RequestID = "+l_DeviceRequest.RequestID,true,0);
              
              // CashierDisplay --------------------------------------------------------------------
              if (l_DeviceRequest.OutDeviceTarget=="CashierDisplay"){
                // Targets are matched by exact, case-sensitive string comparison against the fixed
                // names in this chain. A null target or one spelled differently falls through to
                // the Unknown branch at the end.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = CashierDisplay",true,0);
                // No specific out device
                FlowManagerEventArgs CashierDisplayArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                   null,
                                                                                   null,
                                                                                   l_DeviceRequest,
                                                                                   false,
                                                                                   DeviceResponseInputType.None,
                                                                                   0,
                                                                                   "",
                                                                                   false);                                                                                   
                // The hook runs before the reply is built, and its Success flag is read as soon as
                // it returns. A handler therefore has to finish its display work and set Success
                // before returning. If the handler does not set it, Success keeps the value the
                // args were created with.
                OnCashierDisplay(CashierDisplayArgs);
                // A Success of true becomes the word Success, and any other value becomes Failure.
                // The same word fills both result positions of the reply, and the five trailing
                // input-device arguments stay null.
                if (CashierDisplayArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  // Any Success value other than true takes this branch, so the terminal is told
                  // Failure for both the overall and the output-device result.
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                // The reply goes back on channel 1, where device requests arrive, while the final
                // service response is still awaited on channel 0. After sending, the loop
                // continues with the budget already refilled.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // CustomerDisplay --------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="CustomerDisplay"){
                // The customer display is handled the same way as the cashier display: raise the
                // hook, turn Success into Success or Failure, and answer on channel 1.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = CustomerDisplay",true,0);
                // No specific out device
                FlowManagerEventArgs CustomerDisplayArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                    null,
                                                                                    null,
                                                                                    l_DeviceRequest,
                                                                                    false,
                                                                                    DeviceResponseInputType.None,
                                                                                    0,
                                                                                    "",
                                                                                    false);                                                                                   
                // The args are built from the raw request text and the parsed DeviceRequest, so a
                // handler has both the original XML and its parsed fields available.
                OnCustomerDisplay(CustomerDisplayArgs);
                // A handler that throws does not produce a Failure reply. The exception leaves the
                // loop, the catch below releases the flow and rethrows, and no device response is
                // sent for this request.
                if (CustomerDisplayArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                // Exactly one reply is sent per device request, whichever result the hook
                // reported.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------

              // Printer ----------------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="Printer"){
                // Printer requests follow the same pattern. This code does not inspect the request
                // body itself, so whatever the printer hook reports is the only source of the
                // answer.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = Printer",true,0);
                // No specific out device
                FlowManagerEventArgs PrinterArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                            null,
                                                                            null,
                                                                            l_DeviceRequest,
                                                                            false,
                                                                            DeviceResponseInputType.None,
                                                                            0,
                                                                            "",
                                                                            false);                                                                                   
                // OnPrinter alone decides the Success or Failure reported to the terminal for this
                // request.
                OnPrinter(PrinterArgs);
                if (PrinterArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                // After replying, the loop goes on. Further device requests may arrive before the
                // final answer, and each one refills the budget.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // JournalPrinter ----------------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="JournalPrinter"){
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = JournalPrinter",true,0);
                // No specific out device
                FlowManagerEventArgs JournalPrinterArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                   null,
                                                                                   null,
                                                                                   l_DeviceRequest,
                                                                                   false,
                                                                                   DeviceResponseInputType.None,
                                                                                   0,
                                                                                   "",
                                                                                   false);                                                                                   
                // JournalPrinter is a separate target with its own hook. Journal requests are
                // answered from OnJournalPrinter's Success, not from the printer hook's.
                OnJournalPrinter(JournalPrinterArgs);
                if (JournalPrinterArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  // This is the same Failure reply shape as for the other targets, with only the
                  // echoed OutDeviceTarget differing.
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // E-Journal ----------------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="E-Journal"){
                // The compared target string contains the hyphen. A target sent as EJournal
                // without it would land in the Unknown branch.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = E-Journal",true,0);
                // No specific out device
                FlowManagerEventArgs EJournalArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                             null,
                                                                             null,
                                                                             l_DeviceRequest,
                                                                             false,
                                                                             DeviceResponseInputType.None,
                                                                             0,
                                                                             "",
                                                                             false);                                                                                   
                // The hook name drops the hyphen, but the compared target string keeps it.
                OnEJournal(EJournalArgs);
                if (EJournalArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // DeliveryBox --------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="DeliveryBox"){
                // The delivery box is answered like the other named targets, from OnDeliveryBox's
                // Success flag.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = DeliveryBox",true,0);
                // No specific out device
                FlowManagerEventArgs DeliveryBoxArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                null,
                                                                                null,
                                                                                l_DeviceRequest,
                                                                                false,
                                                                                DeviceResponseInputType.None,
                                                                                0,
                                                                                "",
                                                                                false);                                                                                   
                // OnDeliveryBox receives args of the same shape as every other device hook in this
                // method; only the hook that is called differs.
                OnDeliveryBox(DeliveryBoxArgs);
                if (DeliveryBoxArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // Unknown ------------------------------------------------------------------------
              else {
                // Any target not named above, including a null one, lands here. The request is
                // still answered, with OnUnknown deciding whether the answer is Success or
                // Failure.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = Unknown",true, 2);
                // No specific out device
                FlowManagerEventArgs ManufacturerSpecificArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                         null,
                                                                                         null,
                                                                                         l_DeviceRequest,
                                                                                         false,
                                                                                         DeviceResponseInputType.None,
                                                                                         0,
                                                                                         "",
                                                                                         false);                                                                                   
                // The args variable is named ManufacturerSpecificArgs, but it is built exactly
                // like the args of the named targets.
                OnUnknown(ManufacturerSpecificArgs);
                if (ManufacturerSpecificArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                // With this last branch, every device request that reaches the chain is answered
                // on channel 1 exactly once.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------

            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent){
              // This state is only logged; the loop goes on waiting for the next message.
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel1ResponseSent",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel0ResponseReceived",true,0);
              // This parses the answer that arrived on channel 0. Whether the flow ends depends on
              // the RequestType it carries.
              l_ServiceResponse = new ServiceResponse(l_ByteArray.Text);
              
              // AbortResponse ------------------------------------------------------------------------------------
              if (l_ServiceResponse.RequestType==ServiceRequestType.AbortRequest.ToString()) {
                // The RequestType is compared with the enum name as text. A response of that type
                // fires OnAbortResponse and does not end the loop, so the flow keeps waiting until
                // another response type arrives or the budget runs out. If the caller itself sent
                // RequestType AbortRequest, its own answer also takes this branch.
                FlowManagerEventArgs ManufacturerSpecificArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                         null,
                                                                                         l_ServiceResponse,
                                                                                         null,
                                                                                         false,
                                                                                         DeviceResponseInputType.None,
                                                                                         0,
                                                                                         "",
                                                                                         false);                                                                                   
                // l_Result is not set here, so an abort response never becomes this method's
                // return value.
                OnAbortResponse(ManufacturerSpecificArgs);

              } else { 

                // Any other response type is treated as this flow's final answer and passed to the
                // completion hook.
                FlowManagerEventArgs ManufacturerSpecificArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                         null,
                                                                                         l_ServiceResponse,
                                                                                         null,
                                                                                         false,
                                                                                         DeviceResponseInputType.None,
                                                                                         0,
                                                                                         "",
                                                                                         false);                                                                                   
                // OnFlowEnded fires before the channels are closed and before m_Busy is cleared. A
                // handler that starts another service flow from inside it would be refused as
                // Busy.
                OnFlowEnded(ManufacturerSpecificArgs);

                // Set result
                l_Result = l_ServiceResponse.XMLData;
                // Leaving with break leaves l_TimeOut at the value just refilled from m_TimeOut.
                // The timeout branch is therefore skipped as long as m_TimeOut is positive. With
                // m_TimeOut at 0, even a received answer would be reported as FlowTimedOut.
                break;
              }// ------------------------------------------------------------------------------------------------
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Error){
              // An Error status that comes with data is only logged and does not end the flow.
              // Waiting continues until an answer arrives or the budget runs out.
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Error",true, 2);
            } else {
              // Any status not listed above is logged as an error and likewise does not stop the
              // loop.
              m_EP.WriteEvent(EventPad.EventType.Error,"Unknown error (OPIFlow)",true, 2); 
            }
          }
          // This is logged once the loop ends, either by break or by exhaustion; a value of 0 here
          // means the flow timed out.
          m_EP.WriteEvent(EventPad.EventType.Info,"OPIFlow l_TimeOut = "+l_TimeOut.ToString(),true, 0);            
        }
        } catch {
          // This bare catch covers every exception from the loop. It frees the busy flag and the
          // channels first, then the bare throw passes the same exception on to the caller with
          // its original stack trace.
          m_Busy = false;
          CloseCommunicationChannel(l_TCPCommunication);
          throw;
        }

        // TimedOut...
        if (l_TimeOut==0){
          // This is reached only when the budget ran down to exactly 0 without a final answer. The
          // channels are closed before the reply is built.
          m_EP.WriteEvent(EventPad.EventType.Info,"Service flow ended - Flow has timed out",true,2);
          CloseCommunicationChannel(l_TCPCommunication);
          l_Result="FlowTimedOut";
          m_EP.WriteEvent(EventPad.EventType.Info,"Service flow ended - Result = "+l_Result,true,2);
          // The flag is released before returning, as on every other return that follows its being
          // set.
          m_Busy = false;
          // The FlowTimedOut reply is built locally in the same document shape as the Busy and
          // ConnectionError replies, carrying the drawn request id.
          return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                     "<ServiceResponse WorkstationID=\""+WorkstationID+
                                     "\" RequestID=\""+l_RequestID+
                                     "\" RequestType=\""+ServiceRequestType.ActivateTerminal+
                                     "\" OverallResult=\""+l_Result+
                                     "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                     "</ServiceResponse>\r\n");
        }
      }
      
      // This is the common exit for a received answer, a failed send on channel 0 and a loop that
      // never ran. The channels are closed before logging and before the busy flag is reset.
      CloseCommunicationChannel(l_TCPCommunication);
      // Log
      m_EP.WriteEvent(EventPad.EventType.Info,"Service flow ended - Result = "+l_Result,true,2);
      // The flag is cleared before the result is returned, so the next call can start as soon as
      // this one returns.
      m_Busy = false;
      // ConnectionError here means no answer was stored: either the send on channel 0 failed or
      // the budget started at zero or below. Any other value is the terminal's XML.
      if (l_Result == "ConnectionError"){
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                   "<ServiceResponse WorkstationID=\""+WorkstationID+
                                   "\" RequestID=\""+l_RequestID+
                                   "\" RequestType=\""+RequestType+
                                   "\" OverallResult=\""+l_Result+
                                   "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                   "</ServiceResponse>\r\n");
      }
      // This builds a new ServiceResponse from the stored XML text, so the caller gets a different
      // instance from the one passed to OnFlowEnded.
      return new ServiceResponse(l_Result);
    }
    
    /// <summary>
    /// This overload converts both enums with ToString, so the enum member names themselves become
    /// the language and printer status text placed in the request.
    /// </summary>
    public ServiceResponse StartGetStatusFlow(string WorkstationID, LanguageCode LanguageCode, PrinterStatus PrinterStatus){
      return StartGetStatusFlow(WorkstationID, LanguageCode.ToString(), PrinterStatus.ToString());
    }

    /// <summary>
    /// Asks the terminal for its status with a fixed GetStatus request and returns the answer, or a
    /// locally built GetStatus reply whose OverallResult is ConnectionError, FlowTimedOut or Error.
    /// It runs the same send, wait and dispatch loop as StartServiceFlow, but it neither checks nor
    /// sets m_Busy and raises no completion or abort hook. It also ends on the first response
    /// received on channel 0.
    /// </summary>
    public ServiceResponse StartGetStatusFlow(string WorkstationID, string LanguageCode, string PrinterStatus){
      // Unlike in the service flow, the fallback stays Error. It is what remains when the request
      // cannot be sent on channel 0 or the wait budget starts at zero or below.
      string l_Result = "Error";
      ServiceRequest l_ServiceRequest;
      ServiceResponse l_ServiceResponse;
      DeviceRequest l_DeviceRequest;
      DeviceResponse l_DeviceResponse;
      ByteArray l_ByteArray;

      // A separate connection object is made for this query. Because m_Busy is not consulted,
      // nothing in this method stops a status query from running while a service flow on the same
      // instance is in progress.
      TCPCommunication l_TCPCommunication = new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b,m_EP);

      // The id comes from the same GetNextRequestID source the service flow uses.
      int l_RequestID = GetNextRequestID();
      // From here on the log lines say Get status instead of Service flow, which keeps the two
      // kinds of exchange apart in the event pad.
      m_EP.WriteEvent(EventPad.EventType.Info,"Get status started",true, 2);
      try {
        // There is no busy flag to release here, so a failure to open the channels only logs and
        // returns a ConnectionError reply.
        l_TCPCommunication.InitializeChannels();
      } catch (Exception e) {
        // not responding
        l_Result = "ConnectionError";
        m_EP.WriteEvent(EventPad.EventType.Info,"Get status ended - Result = "+l_Result,true,2);
        // RequestType is written as the literal GetStatus in this and the other local replies,
        // matching the request built below.
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                   "<ServiceResponse WorkstationID=\""+WorkstationID+
                                   "\" RequestID=\""+l_RequestID+
                                   "\" RequestType=\"GetStatus\" OverallResult=\""+l_Result+
                                   "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                   "</ServiceResponse>\r\n");
      }

      // The request fields are fixed: request type GetStatus, the shift number sent as "0" and the
      // target "Extern". Only the workstation, language and printer status come from the caller.
      l_ServiceRequest = new ServiceRequest(WorkstationID,
                                            l_RequestID.ToString(),
                                            "GetStatus",
                                            LanguageCode,
                                            "0",
                                            PrinterStatus,
                                            "Extern");
      
      // A false return skips the loop. l_Result is still Error at that point, so the method ends
      // with an Error reply.
      if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_ServiceRequest.XMLData).Value)){
        // The wait before the first message uses m_TimeOutGetStatus. After any message the budget
        // is refilled from m_TimeOut, the same field the service flow uses.
        int l_TimeOut=m_TimeOutGetStatus;
        try {
        // The same pre-decrement rule applies as in the service flow: a budget of 3 waits twice
        // and leaves with 0, which then counts as a timeout.
        while ((--l_TimeOut)>0) {   
          l_ByteArray=new ByteArray(l_TCPCommunication.WaitDataFromChannels());
          // As before, an empty read only spends budget and a non-empty one refills it from
          // m_TimeOut.
          if (l_ByteArray.Length>0){
            l_TimeOut = m_TimeOut;
            if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Idle){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Idle",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.ChannelsReady){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunication.TCPCommunicationStatus.ChannelsReady",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel0RequestSent){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel0RequestSent",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel1RequestReceived){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel1RequestReceived",true,0);
              
              // Device requests can still arrive during a status query, and each one is dispatched
              // and answered on channel 1.
              l_DeviceRequest = new DeviceRequest(l_ByteArray.Text);
              m_EP.WriteEvent(EventPad.EventType.Info,"RequestID = "+l_DeviceRequest.RequestID,true,0);
              
              // CashierDisplay --------------------------------------------------------------------
              if (l_DeviceRequest.OutDeviceTarget=="CashierDisplay"){
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay",true,0);
                // No specific out device
                FlowManagerEventArgs CashierDisplayArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                   null,
                                                                                   null,
                                                                                   l_DeviceRequest,
                                                                                   false,
                                                                                   DeviceResponseInputType.None,
                                                                                   0,
                                                                                   "",
                                                                                   false);                                                                                   
                // Unlike every other target in either method, the cashier display reply here also
                // echoes InDeviceTarget from the request and repeats the Success or Failure word
                // after it.
                OnCashierDisplay(CashierDisplayArgs);
                // These three locals exist only so they can be named in the argument lists below.
                // Each is assigned null in place, so the last three constructor arguments are
                // simply null.
                string InDeviceRestult;
                string InDeviceInputType;
                string InDeviceInputResult;
                // Success true fills all three result positions with Success; any other value
                // fills them with Failure.
                if (CashierDisplayArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                         l_DeviceRequest.RequestID,
                                         l_DeviceRequest.RequestType,
                                         "Success",
                                         l_DeviceRequest.OutDeviceTarget,
                                         "Success",
                                         l_DeviceRequest.InDeviceTarget,
                                         "Success",
                                         InDeviceRestult = null,
                                         InDeviceInputType = null,
                                         InDeviceInputResult = null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                         l_DeviceRequest.RequestID,
                                         l_DeviceRequest.RequestType,
                                         "Failure",
                                         l_DeviceRequest.OutDeviceTarget,
                                         "Failure",
                                         l_DeviceRequest.InDeviceTarget,
                                         "Failure",
                                         InDeviceRestult = null,
                                         InDeviceInputType = null,
                                         InDeviceInputResult = null);

                }
                // This is sent whichever way Success went, so every cashier display request in a
                // status query gets an answer.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // CustomerDisplay --------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="CustomerDisplay"){
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = CustomerDisplay",true,0);
                // No specific out device
                FlowManagerEventArgs CustomerDisplayArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                    null,
                                                                                    null,
                                                                                    l_DeviceRequest,
                                                                                    false,
                                                                                    DeviceResponseInputType.None,
                                                                                    0,
                                                                                    "",
                                                                                    false);                                                                                   
                // For this and the remaining targets, the reply has the same shape as in the
                // service flow, with the input-device arguments left null.
                OnCustomerDisplay(CustomerDisplayArgs);
                if (CustomerDisplayArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }
                // The customer display reply goes back on channel 1, and the loop then waits
                // again.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------

              // Printer ----------------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="Printer"){
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = Printer",true,0);
                // No specific out device
                FlowManagerEventArgs PrinterArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                            null,
                                                                            null,
                                                                            l_DeviceRequest,
                                                                            false,
                                                                            DeviceResponseInputType.None,
                                                                            0,
                                                                            "",
                                                                            false);                                                                                   
                // The print outcome reported to the terminal is only what the OnPrinter handler
                // set on the args.
                OnPrinter(PrinterArgs);
                if (PrinterArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }
                // One reply is sent per printer request, after which waiting resumes with a
                // refilled budget.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // JournalPrinter ----------------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="JournalPrinter"){
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = JournalPrinter",true,0);
                // No specific out device
                FlowManagerEventArgs JournalPrinterArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                   null,
                                                                                   null,
                                                                                   l_DeviceRequest,
                                                                                   false,
                                                                                   DeviceResponseInputType.None,
                                                                                   0,
                                                                                   "",
                                                                                   false);                                                                                   
                // Journal requests during a status query go to OnJournalPrinter, exactly as they
                // do in the service flow.
                OnJournalPrinter(JournalPrinterArgs);
                if (JournalPrinterArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }
                // The reply is sent on channel 1 regardless of the outcome.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // E-Journal ----------------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="E-Journal"){
                // This is routed to OnEJournal; the target string matched here keeps the hyphen.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = E-Journal",true,0);
                // No specific out device
                FlowManagerEventArgs EJournalArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                             null,
                                                                             null,
                                                                             l_DeviceRequest,
                                                                             false,
                                                                             DeviceResponseInputType.None,
                                                                             0,
                                                                             "",
                                                                             false);                                                                                   
                OnEJournal(EJournalArgs);
                if (EJournalArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }
                // Answering the electronic journal request lets the terminal continue toward its
                // final status answer.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // DeliveryBox --------------------------------------------------------------------
              else if (l_DeviceRequest.OutDeviceTarget=="DeliveryBox"){
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = DeliveryBox",true,0);
                // No specific out device
                FlowManagerEventArgs DeliveryBoxArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                null,
                                                                                null,
                                                                                l_DeviceRequest,
                                                                                false,
                                                                                DeviceResponseInputType.None,
                                                                                0,
                                                                                "",
                                                                                false);                                                                                   
                // OnDeliveryBox decides Success or Failure for this request.
                OnDeliveryBox(DeliveryBoxArgs);
                if (DeliveryBoxArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }

                // The delivery box reply is sent on channel 1 before waiting resumes.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
              // Unknown ------------------------------------------------------------------------
              else {
                // Unknown and null targets are still answered, with OnUnknown's Success flag
                // deciding the result.
                m_EP.WriteEvent(EventPad.EventType.Info,"Device request = Unknown",true, 2);
                // No specific out device
                FlowManagerEventArgs ManufacturerSpecificArgs = new FlowManagerEventArgs(l_ByteArray.Text,
                                                                                         null,
                                                                                         null,
                                                                                         l_DeviceRequest,
                                                                                         false,
                                                                                         DeviceResponseInputType.None,
                                                                                         0,
                                                                                         "",
                                                                                         false);                                                                                   
                OnUnknown(ManufacturerSpecificArgs);
                if (ManufacturerSpecificArgs.Success == true) {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Success",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Success",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                } else {
                  l_DeviceResponse = new DeviceResponse(l_DeviceRequest.WorkstationID,
                                                        l_DeviceRequest.RequestID,
                                                        l_DeviceRequest.RequestType,
                                                        "Failure",
                                                        l_DeviceRequest.OutDeviceTarget,
                                                        "Failure",
                                                        null, // only from cardservice for keypad
                                                        null,
                                                        null,
                                                        null,
                                                        null);
                }
                // With this branch, every device request in a status query is answered exactly
                // once.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              } // ---------------------------------------------------------------------------
              
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent){
              // This state is only logged; the loop keeps waiting.
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel1ResponseSent",true,0);
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived){
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Channel0ResponseReceived",true,0);
              // In a status query, the first response on channel 0 is final whatever its
              // RequestType; abort responses are not singled out as they are in the service flow.
              l_ServiceResponse = new ServiceResponse(l_ByteArray.Text);
              // Set result
              l_Result = l_ServiceResponse.XMLData;
              // No completion hook is raised for a status query. Break leaves the loop with the
              // answer's XML in l_Result, and the timeout branch is skipped as long as m_TimeOut
              // is positive.
              break;
            } else if (l_TCPCommunication.CommunicationStatus==TCPCommunication.TCPCommunicationStatus.Error){
              // An Error status with data is logged and does not end the query.
              m_EP.WriteEvent(EventPad.EventType.Info,"TCPCommunicationStatus.Error",true, 2);
            } else {
              // An unlisted status is logged as an error; the loop continues.
              m_EP.WriteEvent(EventPad.EventType.Error,"Unknown error (OPIFlow)",true, 2);
            }
          }
          // The remaining budget is logged after the loop; 0 means the query timed out.
          m_EP.WriteEvent(EventPad.EventType.Info,"OPIFlow l_TimeOut = "+l_TimeOut.ToString(),true, 0);            

        }
        } catch {
          // The rethrow path closes the channels. With no busy flag taken, there is nothing else
          // to undo before the same exception propagates.
          CloseCommunicationChannel(l_TCPCommunication);
          throw;
        }
        // Exactly 0 means the budget ran out without an answer on channel 0.
        if (l_TimeOut==0){
          m_EP.WriteEvent(EventPad.EventType.Info,"Get status ended - Flow has timed out",true,2);
          CloseCommunicationChannel(l_TCPCommunication);
          l_Result="FlowTimedOut";
          m_EP.WriteEvent(EventPad.EventType.Info,"Get status ended - Result = "+l_Result,true,2);
          // The timed-out reply carries the literal GetStatus request type and the drawn id.
          return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                     "<ServiceResponse WorkstationID=\""+WorkstationID+
                                     "\" RequestID=\""+l_RequestID+
                                     "\" RequestType=\"GetStatus\" OverallResult=\""+l_Result+
                                     "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                     "</ServiceResponse>\r\n");
        }
      }
      
      // The channels are closed, then the outcome is logged; there is no busy flag to clear in
      // this flow.
      CloseCommunicationChannel(l_TCPCommunication);
      m_EP.WriteEvent(EventPad.EventType.Info,"Get status ended - Result = "+l_Result,true,2);
      // Error means no answer was stored. Otherwise l_Result holds the terminal's XML, which is
      // parsed again into a new ServiceResponse for the caller.
      if (l_Result == "Error"){
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"+
                                   "<ServiceResponse WorkstationID=\""+WorkstationID+
                                   "\" RequestID=\""+l_RequestID+
                                   "\" RequestType=\"GetStatus\" OverallResult=\""+l_Result+
                                   "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n"+
                                   "</ServiceResponse>\r\n");
      }
      // A new ServiceResponse is built from the stored XML text.
      return new ServiceResponse(l_Result);         
    }

    /// <summary>
    /// This is an enum-typed entry point for a script flow. Each enum value is turned into its
    /// member name with ToString and passed, together with FlexoParams, to the string-typed
    /// StartFlexoScriptFlow overload, whose result is returned as is.
    /// </summary>
    public ServiceResponse StartFlexoScriptFlow(string WorkstationID,
                                                LanguageCode LanguageCode,
                                                PrinterStatus PrinterStatus,
                                                FlexoServiceName FlexoServiceName,
                                                FlexoScriptName FlexoScriptName,
                                                System.Collections.Specialized.StringCollection FlexoParams) {
      // FlexoParams is handed on as the same StringCollection instance, so any change the called
      // overload makes to it would be visible to the caller.
      return StartFlexoScriptFlow(WorkstationID,
                                  LanguageCode.ToString(),
                                  PrinterStatus.ToString(),
                                  FlexoServiceName.ToString(),
                                  FlexoScriptName.ToString(),
                                  FlexoParams);
    }

  }  
  // End: FlowManager class
}
