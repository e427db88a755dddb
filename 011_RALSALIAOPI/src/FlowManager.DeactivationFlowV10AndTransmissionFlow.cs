/*
 * Runs two cashier-driven terminal flows over a pair of TCP channels: a deactivation flow and a
 * transmission flow, plus an enum overload that forwards to the string form of the final balance
 * flow. Each flow opens a fresh TCPCommunication and sends a StartMenu ServiceRequest on channel
 * 0. It then loops on WaitDataFromChannels, answering each device request from the terminal on
 * channel 1 after raising the matching display, printer or journal event. The loop ends when the
 * ServiceResponse arrives on channel 0 or its wait counter runs out. The outcome string is wrapped
 * in a new ServiceResponse XML document, and the channels are closed in a finally block.
 * Transmission first tries StartServiceFlow with TransmitTrx and uses the menu-driven path only
 * when that reports ValidationError.
 */
using System;
using System.IO;
using System.Xml.Schema;
using RALSALIA.OPI.Message;


namespace RALSALIA.OPI
{
  /// <summary>
  /// Manages the flow of information from the cashier or merchant and the terminal
  /// </summary>
  public partial class FlowManager
  {
    // Fast Finalization Fom 1.2.0.0
    private ServiceResponse StartDeactivationFlowV10(string WorkstationID, string LanguageCode, string PrinterStatus)
    {
      // Default outcome. It survives to the returned response when the channel 0 send reports
      // false, or when the loop ends by any path other than the channel 0 response or an exhausted
      // counter.
      string l_Result = "Error";
      // Declared here and assigned below, so each loop pass can rebuild requests and responses
      // without new declarations.
      ServiceRequest l_Request;
      ServiceResponse l_ServiceResponse;
      DeviceRequest l_DeviceRequest;
      DeviceResponse l_DeviceResponse;
      ByteArray l_Response;

      // Create communication object
      TCPCommunication l_TCPCommunication =
        new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);

      // Initialize OPI flow
      int l_RequestID = GetNextRequestID();

      try
      {
        // Any exception from opening the channels is caught here, with no filter, and becomes a
        // ConnectionError result instead of escaping to the caller.
        l_TCPCommunication.InitializeChannels();
      }
      catch
      {
        // Set before logging so the event text and the returned XML carry the same outcome.
        l_Result = "ConnectionError";

        // Logs the early exit with the same "Deactivation ended" wording as the normal exit, so
        // both endings show up under one search.
        m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_Result, true, 2);

        // Builds the reply in the same XML shape as the normal exit: the caller's WorkstationID,
        // the request ID just taken, RequestType StartMenu and the outcome string as
        // OverallResult.
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
          "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" +
          l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" +
          l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
          "</ServiceResponse>\r\n");
      }

      // The flow starts as a StartMenu request rather than a dedicated deactivation request type.
      // The menu is then walked through the GetMenu answers counted below.
      l_Request = new ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern");

      // Counts GetMenu prompts within this call only. It starts at zero on every flow, so the menu
      // path restarts each time.
      int l_NumberOfGetMenu = 0;

      // The finally block that pairs with this try closes both channels whether the loop breaks,
      // times out or throws.
      try
      {
      // A false return skips the whole loop, so l_Result stays "Error" and the channels are still
      // closed by the finally block.
      if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_Request.XMLData).Value))
      {
        // The first wait uses the longer GetMenu budget. Once any data arrives the counter
        // switches to m_TimeOut.
        int l_TimeOut = m_TimeOutGetMenu;

        // The pre-decrement counts wait attempts. With a budget of 3 the body runs for 2 and 1,
        // then the test yields 0 and the loop exits with l_TimeOut at 0, which marks a timeout
        // below. A budget of 0 or less gives a negative counter, so neither the loop nor the
        // timeout branch runs.
        while (--l_TimeOut > 0)
        {
          // Check if lane has sent back informations
          l_Response = new ByteArray(l_TCPCommunication.WaitDataFromChannels());

          // An empty read from WaitDataFromChannels consumes one count without resetting it. Only
          // non-empty data restarts the budget.
          if (l_Response.Length > 0)
          {
            // Any received data restarts the budget at m_TimeOut, so a long exchange never times
            // out while the terminal keeps talking.
            l_TimeOut = m_TimeOut;

            //b Analyze Request Type field
            if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Idle)
            {
              // Idle, ChannelsReady and Channel0RequestSent are logged only and leave the loop
              // running.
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
              // A device request from the terminal on channel 1 must be answered on channel 1
              // before the terminal goes on.
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

              // Parses the received XML text. Its OutDeviceTarget decides which event is raised,
              // and its IDs are echoed back in the response.
              l_DeviceRequest = new DeviceRequest(l_Response.Text);

              // Logs the terminal's request ID, not the ID of the StartMenu request sent on
              // channel 0.
              m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

              // Analyze output device
              if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);

                // The same args instance goes to the handler and is read afterwards, so whatever
                // the handler leaves in Success and DeviceResponseInBoolean shapes the reply.
                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                // Raised before the command-specific values are computed, so the handler sees the
                // raw request and the GetChar hash is added only afterwards.
                OnCashierDisplay(l_Args);

                // These three stay null unless one of the command branches below sets them.
                // DeviceResponse gets null for every field that does not apply.
                string l_IDSupportNumber = null;
                string l_UnpredictableNumber = null;
                string l_DeviceResponseInputString = null;

                // Answers successive GetMenu prompts in this flow with 2, 2, 1, 1. A fifth prompt
                // matches no case and gets a null NumberID.
                if (l_DeviceRequest.Command == "GetMenu")
                {
                  // The counter advances only inside the matching case, so each GetMenu takes the
                  // next entry of the fixed sequence.
                  if (l_NumberOfGetMenu == 0)
                  {
                    l_IDSupportNumber = "2";
                    ++l_NumberOfGetMenu;
                  }
                  else if (l_NumberOfGetMenu == 1)
                  {
                    l_IDSupportNumber = "2";
                    ++l_NumberOfGetMenu;
                  }
                  else if (l_NumberOfGetMenu == 2)
                  {
                    // The third and fourth prompts answer 1 here, where the transmission sequence
                    // below answers 2 and 1.
                    l_IDSupportNumber = "1";
                    ++l_NumberOfGetMenu;
                  }
                  else if (l_NumberOfGetMenu == 3)
                  {
                    l_IDSupportNumber = "1";
                    ++l_NumberOfGetMenu;
                  }
                }
                else if (l_DeviceRequest.Command == "GetChar")
                {
                  // Concatenate Merchant Password and
                  // Unpredictable Number
                  string l_StringToHash = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;

                  // Convert String to ByteArray
                  ByteArray l_ByteArray = new ByteArray(l_StringToHash);

                  // Use SHA256 Algorithm to encrypte Password and Unpredictable Number
                  System.Security.Cryptography.SHA256 SHA256 =
                    System.Security.Cryptography.SHA256.Create();

                  // Hashes the merchant password followed by the terminal's unpredictable number
                  // with SHA-256. This proves knowledge of the password without sending it, and
                  // the result is a 32-byte digest.
                  byte[] l_SHA256ByteArray = SHA256.ComputeHash(l_ByteArray.Value);

                  // Create Ascii String
                  string l_Hash256Ascii = "";

                  // Turns the 32 digest bytes into 64 uppercase hex characters, two per byte. For
                  // example, a byte of 10 becomes "0A".
                  for (int i = 0; i < l_SHA256ByteArray.Length; i++)
                  {
                    // "X2" pads each byte to two digits, so the text length stays fixed at 64.
                    l_Hash256Ascii += l_SHA256ByteArray[i].ToString("X2");
                  }

                  // Add Hash256 Ascii String to
                  // Variable that will be returned to Lane
                  l_UnpredictableNumber = l_Hash256Ascii;
                }
                else if (l_DeviceRequest.Command == "GetConfirmation")
                {
                  // Turns the handler's boolean answer into the lowercase text the response
                  // expects. True becomes "True" through ToString, then "true".
                  l_DeviceResponseInputString = l_Args.DeviceResponseInBoolean.ToString().ToLower();
                }

                // The handler's Success flag sets all three result fields, Success or Failure, at
                // once. The command-specific values are sent either way.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    l_DeviceRequest.InDeviceTarget, "Success",    // InDeviceTarget
                    l_IDSupportNumber,    // NumberID
                    l_UnpredictableNumber,    // UnpredictableNumber
                    l_DeviceResponseInputString); // DeviceResponseInputString
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    l_DeviceRequest.InDeviceTarget, "Failure",    // InDeviceTarget
                    l_IDSupportNumber,    // NumberID
                    l_UnpredictableNumber,    // UnpredictableNumber
                    l_DeviceResponseInputString); // DeviceResponseInputString
                }

                // Sends the reply on channel 1, the channel the device request came in on. The
                // send result is not checked, and the loop goes on waiting.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
              {
                // CustomerDisplay requests go to the customer-display event. They carry no input
                // target, menu number, hash or confirmation.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);

                // Built the same way as in the cashier branch. Here only the Success flag is read
                // back after the event.
                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                OnCustomerDisplay(l_Args);

                // The five trailing nulls leave out the input-device part of the response, since
                // the customer display takes no input in this flow.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Replies on channel 1 after the customer-display event. The loop then waits for
                // the next message.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "Printer")
              {
                // Receipt printing requests are passed to the OnPrinter subscribers, which report
                // through Success.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                OnPrinter(l_Args);

                // A Failure reply still goes back to the terminal. The flow goes on, and it is up
                // to the terminal to react.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the printer result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
              {
                // Journal printer output gets its own event, so subscribers can route it apart
                // from the receipt printer.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                OnJournalPrinter(l_Args);

                // Success or Failure from OnJournalPrinter is copied into both the overall and
                // output result fields.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the journal printer result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "E-Journal")
              {
                // The E-Journal target raises OnEJournal, with the same success and failure
                // handling as the other output devices.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                OnEJournal(l_Args);

                // Only the output-device part is filled, as for the other output-only targets.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the E-Journal result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox") //V1.2.07
              {
                // DeliveryBox requests raise OnDeliveryBox and are answered like the other
                // output-only devices.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                OnDeliveryBox(l_Args);

                // The DeliveryBox outcome is reported from the handler's Success flag alone.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the DeliveryBox result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else
              {
                // Any other target string lands here and is logged with the higher level used for
                // unusual events. It is still answered, so the terminal is not left waiting.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest, false, DeviceResponseInputType.None, 0, "", false);

                // The OnUnknown subscribers decide the reply. The raw XML is in the args for
                // inspection.
                OnUnknown(l_Args);

                // The reply echoes the unrecognised OutDeviceTarget back unchanged.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the reply for the unrecognised target on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
            }
            else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
            {
              // Logged only. The loop keeps waiting for the next device request or the final
              // response.
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
            }
            else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
            {
              // The terminal's answer to the StartMenu request on channel 0 ends the flow.
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);

              // Parses the final XML. Its OverallResult becomes the flow outcome, subject to the
              // check below.
              l_ServiceResponse = new ServiceResponse(l_Response.Text);

              // Keeps an AlreadyDeactivated outcome when the terminal reports Success, so that
              // result is not overwritten.
              if (l_Result == "AlreadyDeactivated" && l_ServiceResponse.OverallResult == "Success")
              {
                // Do not change flow result
              }
              else
              {
                // In every other case the terminal's OverallResult replaces the "Error" default.
                l_Result = l_ServiceResponse.OverallResult;
              }

              // Leaving with break keeps l_TimeOut above zero, so the timeout check after the loop
              // does not fire.
              break;
            }
            else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
            {
              // The error status is logged but does not end the loop. The flow keeps waiting until
              // the counter runs out or a response arrives.
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
            }
            else
            {
              // Any status outside the known ones is logged as an error event, and the loop
              // continues.
              m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
            }
          }

          // Logged on every pass, including empty reads, so the countdown can be followed in the
          // event log.
          m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut, true, 0);

        } // End of While

        // Zero means the loop ran out its budget. A break leaves the counter positive, and a
        // budget of 0 or less leaves it negative.
        if (l_TimeOut == 0)
        {
          m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Flow has timed out", true, 2);

          // Replaces the default "Error" so the caller can tell a timeout from other failures.
          l_Result = "FlowTimedOut";
        }

      }

      }
      finally
      {
      // Close communication
      CloseCommunicationChannel(l_TCPCommunication);
      }

      // Logged after the finally block has closed both channels, with the final outcome string.
      m_EP.WriteEvent(EventPad.EventType.Info, "Deactivation ended - Result = " + l_Result, true, 2);

      // The reply is rebuilt from the caller's WorkstationID and the local request ID, not taken
      // from the terminal's response. Only the OverallResult text comes from the flow.
      return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" +
        l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" +
        l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
        "</ServiceResponse>\r\n");
    }
 
    #region Transmission

    /// <summary>
    /// Enum overload. It turns both enums into their names and forwards them to the string overload
    /// below.
    /// </summary>
    public ServiceResponse StartTransmissionFlow(
      string WorkstationID,
      LanguageCode LanguageCode,
      PrinterStatus PrinterStatus)
    {
      // Enum ToString gives the member name, so the string overload gets the same text a caller
      // could pass by hand.
      return StartTransmissionFlow(
        WorkstationID,
        LanguageCode.ToString(),
        PrinterStatus.ToString());
    }

    /// <summary>
    /// Tries a direct TransmitTrx service request first. The StartMenu-driven menu walk is used
    /// only when that request comes back with ValidationError.
    /// </summary>
    public ServiceResponse StartTransmissionFlow(
      string WorkstationID,
      string LanguageCode,
      string PrinterStatus)
    {
      ServiceResponse l_ServiceResponse;

      // Amount "0" and "Extern" are passed the same way as in the StartMenu requests these flows
      // build.
      l_ServiceResponse = StartServiceFlow(
        WorkstationID, ServiceRequestType.TransmitTrx.ToString(),
        LanguageCode,
        "0",
        PrinterStatus,
        "Extern");

      // Any outcome other than ValidationError, including success and other errors, is returned as
      // is, and the menu path below does not run.
      if (l_ServiceResponse.OverallResult != ServiceResponseOverallResult.ValidationError.ToString())
      {
        // The StartServiceFlow response goes back to the caller unchanged.
        return l_ServiceResponse;
      }


      // From here the flow mirrors the deactivation flow. It differs in the GetMenu answers and in
      // how the final result is taken.
      string l_Result = "Error";
      ServiceRequest l_Request;
      ServiceResponse l_ServiceResponse2;
      DeviceRequest l_DeviceRequest;
      // Set to null here and only assigned inside the branches that build a reply.
      DeviceResponse l_DeviceResponse = null;
      ByteArray l_Response;




      // Create communication object
      TCPCommunication l_TCPCommunication =
        new TCPCommunication(m_IPAddress, m_IPPort0b, m_IPPort1b, m_EP);

      // Initialize OPI flow
      int l_RequestID = GetNextRequestID();

      // Marks the start of the menu-driven fallback in the event log. The deactivation flow has no
      // matching start event.
      m_EP.WriteEvent(EventPad.EventType.Info, "Transmission started", true, 2);

      try
      {
        // As in deactivation, any exception while opening channels turns into a ConnectionError
        // reply.
        l_TCPCommunication.InitializeChannels();
      }
      catch
      {
        // Set before logging so the event text and the returned XML carry the same outcome.
        l_Result = "ConnectionError";

        m_EP.WriteEvent(EventPad.EventType.Info, "Transmission ended - Result = " + l_Result, true, 2);

        // The reply has the same shape as the deactivation replies, with RequestType StartMenu,
        // even though this flow began as a transmission.
        return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
          "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" +
          l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" +
          l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
          "</ServiceResponse>\r\n");
      }

      // Opens the terminal menu. The GetMenu answers below then select the transmission entry.
      l_Request = new ServiceRequest(WorkstationID, l_RequestID.ToString(), "StartMenu", LanguageCode, "0", PrinterStatus, "Extern");

      // A fresh counter, so each call walks the menu from its first prompt.
      int l_NumberOfGetMenu = 0;

      try
      {
      // A failed send skips the loop and returns "Error" after the finally block closes the
      // channels.
      if (l_TCPCommunication.SendDataToChannel0(new ByteArray(l_Request.XMLData).Value))
      {
        // As in deactivation: the longer GetMenu budget first, then m_TimeOut after each non-empty
        // read.
        int l_TimeOut = m_TimeOutGetMenu;

        // Same pre-decrement countdown. A budget of N allows N-1 waits before l_TimeOut reaches 0.
        while (--l_TimeOut > 0)
        {
          // Check if lane has sent back informations
          l_Response = new ByteArray(l_TCPCommunication.WaitDataFromChannels());

          if (l_Response.Length > 0)
          {
            // Any received data resets the budget to m_TimeOut.
            l_TimeOut = m_TimeOut;

            //b Analyze Request Type field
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
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1RequestReceived", true, 0);

              // Parses the terminal's device request to choose the event and echo its IDs.
              l_DeviceRequest = new DeviceRequest(l_Response.Text);

              m_EP.WriteEvent(EventPad.EventType.Info, "RequestID = " + l_DeviceRequest.RequestID, true, 0);

              // Analyze output device
              if (l_DeviceRequest.OutDeviceTarget == "CashierDisplay")
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CashierDisplay", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                // Raised before the command values are worked out, just as in the deactivation
                // branch.
                OnCashierDisplay(l_Args);

                string l_IDSupportNumber = null;
                string l_UnpredictableNumber = null;
                string l_DeviceResponseInputString = null;

                // Answers successive GetMenu prompts with 2, 2, 2, 1 in this flow. A fifth prompt
                // gets a null NumberID.
                if (l_DeviceRequest.Command == "GetMenu")
                {
                  // IDSupportNumber updated from Rev003
                  if (l_NumberOfGetMenu == 0)
                  {
                    l_IDSupportNumber = "2";
                    ++l_NumberOfGetMenu;
                  }
                  else if (l_NumberOfGetMenu == 1)
                  {
                    l_IDSupportNumber = "2";
                    ++l_NumberOfGetMenu;
                  }
                  else if (l_NumberOfGetMenu == 2)
                  {
                    // Here the third prompt answers 2, where the deactivation sequence answers 1.
                    // This is the one difference between the two menu walks.
                    l_IDSupportNumber = "2";
                    ++l_NumberOfGetMenu;
                  }
                  else if (l_NumberOfGetMenu == 3)
                  {
                    // The fourth and last counted prompt answers 1, and the counter moves to 4.
                    l_IDSupportNumber = "1";
                    ++l_NumberOfGetMenu;
                  }
                }
                else if (l_DeviceRequest.Command == "GetChar")
                {
                  // Concatenate Merchant Password and
                  // Unpredictable Number
                  string l_StringToHash = m_MerchantPassword + l_DeviceRequest.UnpredictableNumber;

                  // Convert String to ByteArray
                  ByteArray l_ByteArray = new ByteArray(l_StringToHash);

                  // Use SHA256 Algorithm to encrypte Password and Unpredictable Number
                  System.Security.Cryptography.SHA256 SHA256 =
                    System.Security.Cryptography.SHA256.Create();

                  // Same challenge answer as in deactivation: SHA-256 of the merchant password
                  // followed by the unpredictable number.
                  byte[] l_SHA256ByteArray = SHA256.ComputeHash(l_ByteArray.Value);

                  // Create Ascii String
                  string l_Hash256Ascii = "";

                  // Formats the 32-byte digest as 64 uppercase hex characters.
                  for (int i = 0; i < l_SHA256ByteArray.Length; i++)
                  {
                    l_Hash256Ascii += l_SHA256ByteArray[i].ToString("X2");
                  }

                  // Add Hash256 Ascii String to
                  // Variable that will be returned to Lane
                  l_UnpredictableNumber = l_Hash256Ascii;
                }
                else if (l_DeviceRequest.Command == "GetConfirmation")
                {
                  // False from the handler becomes "False" through ToString, then "false" through
                  // ToLower.
                  l_DeviceResponseInputString = l_Args.DeviceResponseInBoolean.ToString().ToLower();
                }

                // The handler's Success flag picks Success or Failure for all three result fields.
                // The menu number, hash and confirmation text are sent either way.
                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    l_DeviceRequest.InDeviceTarget, "Success",    // InDeviceTarget
                    l_IDSupportNumber,    // NumberID
                    l_UnpredictableNumber,    // UnpredictableNumber
                    l_DeviceResponseInputString); // DeviceResponseInputString
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    l_DeviceRequest.InDeviceTarget, "Failure",    // InDeviceTarget
                    l_IDSupportNumber,    // NumberID
                    l_UnpredictableNumber,    // UnpredictableNumber
                    l_DeviceResponseInputString);
                }

                // The cashier display reply goes back on channel 1 to the terminal that asked.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "CustomerDisplay")
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = CustomerDisplay", true, 0);

                // The customer display branch ignores the input fields and sends only output
                // results.
                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                OnCustomerDisplay(l_Args);

                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the customer display result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "Printer")
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Printer", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                // Receipt printing is handed to the OnPrinter subscribers.
                OnPrinter(l_Args);

                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the printer result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "JournalPrinter")
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = JournalPrinter", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                // The OnJournalPrinter event is used for journal output in this flow as well.
                OnJournalPrinter(l_Args);

                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the journal printer result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "E-Journal")
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = E-Journal", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                // The OnEJournal event receives the electronic journal data.
                OnEJournal(l_Args);

                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the E-Journal result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else if (l_DeviceRequest.OutDeviceTarget == "DeliveryBox") //V1.2.07
              {
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = DeliveryBox", true, 0);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                // The DeliveryBox target is handled the same way as in deactivation.
                OnDeliveryBox(l_Args);

                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the DeliveryBox result on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
              else
              {
                // An unrecognised target is logged at the higher level, raised through OnUnknown
                // and still answered.
                m_EP.WriteEvent(EventPad.EventType.Info, "Device request = Unknown", true, 2);

                FlowManagerEventArgs l_Args = new FlowManagerEventArgs(l_Response.Text, null, null, l_DeviceRequest,
                  false, DeviceResponseInputType.None, 0, "", false);

                OnUnknown(l_Args);

                if (l_Args.Success)
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Success",
                    l_DeviceRequest.OutDeviceTarget, "Success",
                    null, null, null, null, null);
                }
                else
                {
                  //b Method to fix response to lane
                  l_DeviceResponse = new DeviceResponse(
                    l_DeviceRequest.WorkstationID, l_DeviceRequest.RequestID,
                    l_DeviceRequest.RequestType, "Failure",
                    l_DeviceRequest.OutDeviceTarget, "Failure",
                    null, null, null, null, null);
                }

                // Sends the reply for the unknown target on channel 1.
                l_TCPCommunication.SendDataToChannel1(new ByteArray(l_DeviceResponse.XMLData).Value);
              }
            }
            else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel1ResponseSent)
            {
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel1ResponseSent", true, 0);
            }
            else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Channel0ResponseReceived)
            {
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Channel0ResponseReceived", true, 0);

              // The terminal's final answer to the StartMenu request ends the flow.
              l_ServiceResponse2 = new ServiceResponse(l_Response.Text);

              // Unlike the deactivation flow, any OverallResult is taken unchanged, with no result
              // preserved across the response.
              l_Result = l_ServiceResponse2.OverallResult;

              // Leaves with a positive counter, so no timeout is recorded.
              break;
            }
            else if (l_TCPCommunication.CommunicationStatus == TCPCommunication.TCPCommunicationStatus.Error)
            {
              // Logged only. The wait goes on until the counter runs out.
              m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunicationStatus.Error", true, 2);
            }
            else
            {
              m_EP.WriteEvent(EventPad.EventType.Error, "Unknown error (OPIFlow)", true, 2);
            }
          }

          m_EP.WriteEvent(EventPad.EventType.Info, "OPIFlow l_TimeOut = " + l_TimeOut, true, 0);

        } // End of While

        // Only an exhausted counter gives zero here, as in deactivation.
        if (l_TimeOut == 0)
        {
          m_EP.WriteEvent(EventPad.EventType.Info, "Transmission ended - Flow has timed out", true, 2);

          // Replaces the default "Error" so the caller can tell a timeout from other failures.
          l_Result = "FlowTimedOut";
        }

      }

      }
      finally
      {
      // Close communication
      CloseCommunicationChannel(l_TCPCommunication);
      }

      // Runs after the finally block has closed the channels.
      m_EP.WriteEvent(EventPad.EventType.Info, "Transmission ended - Result = " + l_Result, true, 2);



      // Wraps the outcome in a minimal ServiceResponse that echoes the caller's WorkstationID and
      // the local request ID.
      return new ServiceResponse("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
        "<ServiceResponse WorkstationID=\"" + WorkstationID + "\" RequestID=\"" +
        l_RequestID + "\" RequestType=\"StartMenu\" OverallResult=\"" +
        l_Result + "\" xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\">\r\n" +
        "</ServiceResponse>\r\n");
    }

    #endregion

    #region Final Balance

    /// <summary>
    /// Enum overload. It forwards the enum names to the string form of the final balance flow.
    /// </summary>
    public ServiceResponse StartFinalBalanceFlow(
      string WorkstationID,
      LanguageCode LanguageCode,
      PrinterStatus PrinterStatus)
    {
      // Passes LanguageCode and PrinterStatus as their enum names.
      return StartFinalBalanceFlow(
        WorkstationID,
        LanguageCode.ToString(),
        PrinterStatus.ToString());
    }



    #endregion
  }
}
