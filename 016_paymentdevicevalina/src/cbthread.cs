/*
 * Drives a card payment terminal through the ComValinaNet library on two background threads that
 * the constructor starts. A polling thread runs a state machine. It opens the serial link, runs a
 * startup check, watches clearing dates while idle, and performs authorisations and records when a
 * public method sets the matching state and signals it. A second thread polls the terminal's own
 * state every 100 ms, only to report card insertion. Callers take a sale from Idle through Cashing
 * and WaitingProductDelivery to a record, and results return as events and status properties;
 * Dispose stops both threads through a shared end event.
 */
using System;
using System.IO;
using System.Threading;

using Elvotor;
using Elvotor.Util;

namespace payment_device_valina
{
  internal class CBThread : IDisposable
  {
    private static readonly string ModuleName = "CBThread";

    /// <summary>
    /// Poll period after a successful startup, and also the retry delay after the serial port fails
    /// to open.
    /// </summary>
    private const int PollOkInterval = 60 * 1000;
    /// <summary>
    /// Retry delay after startup or an idle poll fails; by then the port has been closed and the
    /// machine has restarted at NotInitialised.
    /// </summary>
    private const int PollNokInterval = 5 * 60 * 1000;

    // Access Events
    public delegate void InsertedCardHandler(bool inserted);
    /// <summary>
    /// Only ever raised with true, when the terminal state changes to CARD_INSERTED.
    /// </summary>
    public event InsertedCardHandler? InsertedCard;
    /// <summary>
    /// Raised on whichever thread calls setCurrentState: the polling thread, or the caller of
    /// DoAutorisation, DoRecord or DoRecordSynchronous.
    /// </summary>
    public delegate void StatusChangeHandler(eTerminalState newState);
    public event StatusChangeHandler? StatusChange;
    /// <summary>
    /// Raised by the polling thread after an authorisation, once the state has already moved to
    /// WaitingProductDelivery on status 0 or back to Idle otherwise.
    /// </summary>
    public delegate void PaymentDoneHandler(int status, uint amount);
    public event PaymentDoneHandler? PaymentDone;
    /// <summary>
    /// Raised only by the asynchronous record path; DoRecordSynchronous returns its status instead.
    /// </summary>
    public delegate void RecordDoneHandler(int Status, uint amount);
    public event RecordDoneHandler? RecordDone;
    /// <summary>
    /// Carries merchant and customer receipts after authorisations and records, and clearing
    /// tickets found during idle polls.
    /// </summary>
    public delegate void TicketHandler(ComValinaNet.eComValinaTypeTicket typeTicket, string texteTicket);
    public event TicketHandler? Ticket;

    // Finite-State-Machine
    public enum eTerminalState
    {
      /// <summary>
      /// Default value of m_currentState, so the polling thread begins by opening the serial port.
      /// </summary>
      NotInitialised,
      Disconnected,
      Busy,
      Idle,
      /// <summary>
      /// Set by DoAutorisation; the polling thread then runs the authorisation.
      /// </summary>
      Cashing,
      /// <summary>
      /// Reached only after a successful authorisation; DoRecord or DoRecordSynchronous is expected
      /// next.
      /// </summary>
      WaitingProductDelivery,
      /// <summary>
      /// Set by DoRecord; the polling thread performs the record and returns to Idle.
      /// </summary>
      ConfirmProductDelivery
    }

    /// <summary>
    /// Field initialisers create the events before this body runs, so both threads can wait on them
    /// at once. The polling thread's first pass comes after its initial 5 s timeout, since
    /// DoAutorisation refuses to signal before Idle.
    /// </summary>
    public CBThread(ValinaParam param)
    {
      m_param = param;
      m_threadHandle = new Thread(ThreadPollingMain);
      m_threadHandle.Start();
      m_statusThreadHandle = new Thread(StatusPollThreadMain);
      m_statusThreadHandle.Start();
    }

    ~CBThread()
    {
      Dispose();
    }

    public void Dispose()
    {
      // Both threads wait on the same manual-reset end event, so one Set stops both loops; the
      // polling thread is joined first.
      if (m_threadHandle != null)
      {
        m_endThreadEvent.Set();
        // Waits up to 30 s. On timeout the error is logged and the handles are left to the thread.
        if (!m_threadHandle.Join(30000))
        {
          Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "Waiting for thread end timeout, kill it!");
          return;
        }
        m_threadHandle = null;
      }
      if (m_statusThreadHandle != null)
      {
        if (!m_statusThreadHandle.Join(30000))
        {
          Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "Waiting for status thread end timeout, kill it!");
          return;
        }
        m_statusThreadHandle = null;
      }
      // Events are disposed only once both threads have been joined, since they wait on them.
      // Nulling each handle makes a repeated call, such as from the finalizer, skip work already
      // done.
      if (m_endThreadEvent != null)
      {
        m_endThreadEvent.Dispose();
        m_endThreadEvent = null;
      }
      if (m_signalThreadEvent != null)
      {
        m_signalThreadEvent.Dispose();
        m_signalThreadEvent = null;
      }
      if (m_stateChangeEvent != null)
      {
        m_stateChangeEvent.Dispose();
        m_stateChangeEvent = null;
      }
    }

    /// <summary>
    /// Written by the polling thread and by callers without a lock; readers see the last state set.
    /// </summary>
    public eTerminalState CurrentState { get { return m_currentState; } }

    public uint AutorisationAmount { get { return m_AutorisationAmount; } }

    /// <summary>
    /// -1 while an authorisation is pending or none has run; otherwise the library's status, where
    /// 0 means success.
    /// </summary>
    public int AutorisationStatus { get { return m_AutorisationStatus; } }

    // ------------------------------------------------
    public bool DoAutorisation(uint amount)
    {
      // Only stores the amount, resets the authorisation and record results to -1, switches to
      // Cashing and wakes the polling thread; the result arrives later through PaymentDone and
      // AutorisationStatus. Returns false if not Idle or after Dispose has cleared the thread
      // handle.
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoAutorisation amount=" + amount.ToString());

      if (m_currentState != eTerminalState.Idle)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, expected state IDLE, currently " + m_currentState.ToString());
        return false;
      }

      if (m_threadHandle == null)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, status thread not running");
        return false;
      }

      m_AutorisationAmount = amount;
      m_AutorisationStatus = -1;
      m_RecordAmount = 0;
      m_RecordStatus = -1;
      setCurrentState(eTerminalState.Cashing);
      m_signalThreadEvent.Set();

      return true;
    }

    // ------------------------------------------------
    public bool DoRecord(uint amount)
    {
      // Asynchronous counterpart of DoRecordSynchronous: sets ConfirmProductDelivery and wakes the
      // polling thread, which records, emits tickets, returns to Idle and raises RecordDone.
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecord amount=" + amount.ToString());

      if (m_currentState != eTerminalState.WaitingProductDelivery)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, expected state IDLE, currently " + m_currentState.ToString());
        return false;
      }

      // The record can't exceed what was authorised: with 500 authorised and 650 requested, 500 is
      // recorded and the call still proceeds.
      if (amount > m_AutorisationAmount)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, record amount " + amount.ToString() + " > autorisation amount " + m_AutorisationAmount.ToString());
        amount = m_AutorisationAmount;
      }

      if (m_threadHandle == null)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, status thread not running");
        return false;
      }

      m_RecordAmount = amount;
      m_RecordStatus = -1;
      setCurrentState(eTerminalState.ConfirmProductDelivery);

      m_signalThreadEvent.Set();

      return true;
    }

    // ------------------------------------------------
    public int DoRecordSynchronous(uint amount)
    {
      // Performs the record on the caller's thread instead of the polling thread, without passing
      // through ConfirmProductDelivery and without raising RecordDone. Returns the record status,
      // or -1 when the state or thread check fails.
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecordSynchronous amount=" + amount.ToString());

      if (m_currentState != eTerminalState.WaitingProductDelivery)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, expected state IDLE, currently " + m_currentState.ToString());
        return -1;
      }

      if (amount > m_AutorisationAmount)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, record amount " + amount.ToString() + " > autorisation amount " + m_AutorisationAmount.ToString());
        amount = m_AutorisationAmount;
      }

      if (m_threadHandle == null)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, status thread not running");
        return -1;
      }

      m_RecordAmount = amount;
      m_RecordStatus = -1;

      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount.ToString());
      // m_RecordStatus stays -1 during this call and is written only after Record returns.
      int status = ComValinaNet.Record(m_RecordAmount);
      if (status == 0)
      {
        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");
      }
      else
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status.ToString());
      }
      m_RecordStatus = status;

      // Receipts are fetched whether or not the record succeeded; a failed GetTicket just skips
      // that ticket.
      string ticket_text;
      status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT, out ticket_text);
      if (status == 0)
      {
        NotifyTicket(ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT, ticket_text);
      }

      string ticket_text2;
      status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT, out ticket_text2);
      if (status == 0)
      {
        NotifyTicket(ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT, ticket_text2);
      }

      // Idle is set after the record and both receipts, on success or failure alike.
      setCurrentState(eTerminalState.Idle);

      return m_RecordStatus;
    }

    // ------------------------------------------------
    public bool WaitForAutorisationEnd(int timeoutMs)
    {
      // Returns true at once when no authorisation is running, including when none was started.
      if (m_currentState != eTerminalState.Cashing)
      {
        return true;
      }

      // The variable holds a deadline, not a start: with timeoutMs 30000 at tick 1000 it is 31000,
      // and each wait uses the time remaining.
      long startTicks = Environment.TickCount64 + timeoutMs;
      while (Environment.TickCount64 <= startTicks)
      {
        long duration = startTicks - Environment.TickCount64;
        // Keeps the wait positive when the deadline is reached between the loop test and the
        // subtraction.
        if (duration <= 0)
        {
          duration = 1;
        }
        // m_stateChangeEvent is auto-reset and stays set by any earlier transition, such as
        // DoAutorisation's own switch to Cashing, so a wake-up may find the state unchanged; the
        // loop then waits again for the time left. For the same reason a change made just before
        // the wait is not lost.
        if (m_stateChangeEvent.WaitOne((int)duration))
        {
          if (m_currentState != eTerminalState.Cashing)
          {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitForAutorisationEnd() succeeded, state=" + m_currentState.ToString());
            return true;
          }
        }
      }

      LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitForAutorisationEnd() timed-out");
      return false;
    }

    // ------------------------------------------------
    public bool CancelAutorisation()
    {
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CancelAutorisation()");

      if (m_currentState != eTerminalState.Cashing)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelAutorisation() error, expected state Cashing, currently " + m_currentState.ToString());
        return false;
      }

      // Called on the caller's thread. The state is left to the polling thread, which moves to
      // Idle or WaitingProductDelivery according to the status Autorisation returns.
      int status = ComValinaNet.Cancel();
      if (status == 0)
      {
        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Cancel() suceeded");
        return true;
      }
      else
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Cancel() failed with err " + status.ToString());
        return false;
      }
    }

    // ------------------------------------------------
    private void ThreadPollingMain()
    {
      // Reused by each idle poll; GetAppState refills it.
      ComValinaNet.sComValinaApplicationState appState = default;
      string sMessage;
      // Order matters: WaitAny returns the lowest signalled index, so when both events are set,
      // one more pass runs for the signal and the manual-reset end event stops the loop on the
      // next wait. Index 1 therefore means exit; a timeout returns WaitHandle.WaitTimeout and also
      // runs a pass.
      WaitHandle[] waitHandles = new WaitHandle[] { m_signalThreadEvent, m_endThreadEvent };

      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() start");
      int threadPollInterval = 5 * 1000; // initial refresh to open terminal
      for (; ; )
      {
        if (WaitHandle.WaitAny(waitHandles, threadPollInterval) == 1)
        {
          LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
          break;
        }

        //----- Terminal initialization
        if (m_currentState == eTerminalState.NotInitialised)
        {
          // Runs before every open attempt, so log settings are reapplied after each reconnect.
          ComValinaNet.SetLogFile(m_param.@global.LogFilePath + Path.DirectorySeparatorChar + "ComValinaNet.txt");
          // LogFile levels NONE..DEBUG (0..5) onto the library's None..Notice (0..3).
          ComValinaNet.SetLogLevel((ComValinaNet.eComValinaLogLevel)Math.Clamp((int)m_param.@global.LogLevel - 1, 0, 3));

          int status = ComValinaNet.InitializeRs232KISS(m_param.terminal.CommPortDevice, (uint)m_param.terminal.CommPortSpeed);
          if (status == 0)
          {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "InitializeRs232KISS() succeeded");
            // No continue here: the same pass falls through to the startup check at once.
            setCurrentState(eTerminalState.Disconnected);
          }
          else
          {
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "InitializeRs232KISS() failed with err " + status.ToString());
            threadPollInterval = PollOkInterval;
            continue;
          }
        }

        //----- Negotiate, (init), read EMV ATR (card not required)
        if (m_currentState == eTerminalState.Disconnected)
        {
          int status = StartupProcedure();
          if (status == 0)
          {
            setCurrentState(eTerminalState.Idle);
            threadPollInterval = PollOkInterval;
            // continue skips the Idle block, so the first clearing-date check waits for the next
            // 60 s pass.
            continue;
          }
          else
          {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartupProcedure() failed, terminal still disconnected");
            threadPollInterval = PollNokInterval;
            setCurrentState(eTerminalState.NotInitialised);
            // The port is closed so the next pass, 5 minutes later, reopens it from scratch.
            ComValinaNet.Close();
            continue;
          }
        }

        //----- Polling state IDLE: check periodic tasks e.g. telecollecting assesment, then fall through next test
        if (m_currentState == eTerminalState.Idle)
        {
          // Starts at -1, but StartupProcedure only reaches Idle with at least one application
          // present, so a block below overwrites it. When both are present, the check after them
          // sees the NFC query's result.
          int status = -1;
          if (m_EMVAppPresent)    // récupération des tickets pour EMV
          {
            // Stored dates start null, so the first poll returning a date fetches a clearing
            // ticket; they survive reconnects, so reopening the port doesn't repeat a ticket for
            // an unchanged date.
            status = ComValinaNet.GetAppState(ComValinaNet.eComValinaapplicationNumber.APPLICATION_EMV, out appState);
            if ((status == 0) && (appState.dateTelecol != m_LastEMVClearingDate)) // si pas d'erreur de retour et si la date différente de la dernière date en mémoire
            {
              m_LastEMVClearingDate = appState.dateTelecol; // update date
              status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.EMV_CLEARING_TICKET, out sMessage); // getTicket retourne status et le message au format texte
              if (status == 0)
              {
                NotifyTicket(ComValinaNet.eComValinaTypeTicket.EMV_CLEARING_TICKET, sMessage);  // notify ticket
              }
              else
              {
                status = 0;   // erreur de retour == erreur de logging, à setter en 0 pour pouvoir pursuivre le threadPollingMain
              }
            }
          }
          if (m_NFCAppPresent)    // récupération des tickets pour NFC
          {
            status = ComValinaNet.GetAppState(ComValinaNet.eComValinaapplicationNumber.APPLICATION_NFC, out appState);
            if ((status == 0) && (appState.dateTelecol != m_LastNFCClearingDate))
            {
              m_LastNFCClearingDate = appState.dateTelecol; // update date
              status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.NFC_CLEARING_TICKET, out sMessage);
              if (status == 0)
              {
                NotifyTicket(ComValinaNet.eComValinaTypeTicket.NFC_CLEARING_TICKET, sMessage);
              }
              else
              {
                status = 0;
              }
            }
          }
          // Only a GetAppState failure reaches here, since a failed ticket fetch was reset to 0;
          // the terminal is then treated as disconnected.
          if (status != 0)
          {
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "GetAppState() failed with err " + status.ToString() + " - terminal disconnected");
            threadPollInterval = PollNokInterval;
            setCurrentState(eTerminalState.NotInitialised);
            ComValinaNet.Close();
          }
        }

        //----- Wait for card, request autorisation
        if (m_currentState == eTerminalState.Cashing)
        {
          LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start autorisation amount=" + m_AutorisationAmount.ToString());
          int status = ComValinaNet.Autorisation(m_AutorisationAmount);
          if (status == 0)
          {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");
          }
          else
          {
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed with err " + status.ToString());
          }
          // Saved before status is reused for the ticket calls below.
          m_AutorisationStatus = status;

          String ticket_text;
          status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT, out ticket_text);
          if (status == 0)
          {
            NotifyTicket(ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT, ticket_text);
          }
          String ticket_text2;
          status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT, out ticket_text2);
          if (status == 0)
          {
            NotifyTicket(ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT, ticket_text2);
          }

          // Copies are taken before the state change because StatusChange handlers run
          // synchronously in setCurrentState. A handler that starts a new authorisation would
          // reset these fields, and PaymentDone must still report this transaction.
          int autorisationStatus = m_AutorisationStatus;
          uint autorisationAmount = m_AutorisationAmount;
          // Only status 0 allows a record; any failure returns to Idle, so a new DoAutorisation is
          // accepted.
          if (m_AutorisationStatus == 0)
          {
            setCurrentState(eTerminalState.WaitingProductDelivery);
          }
          else
          {
            setCurrentState(eTerminalState.Idle);
          }

          NotifyPaymentDone(autorisationStatus, autorisationAmount);  // notify received status and autorisation amount
        }

        //----- Wait for product dispensing, confirm record
        if (m_currentState == eTerminalState.ConfirmProductDelivery)
        {
          // Same sequence as the authorisation: the result is saved, both receipts are fetched
          // regardless of outcome, Idle is set, then RecordDone is raised with copies taken before
          // the state change.
          LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount.ToString());
          int status = ComValinaNet.Record(m_RecordAmount);
          if (status == 0)
          {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");
          }
          else
          {
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status.ToString());
          }
          m_RecordStatus = status;

          String ticket_text;
          status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT, out ticket_text);
          if (status == 0)
          {
            NotifyTicket(ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT, ticket_text);
          }
          String ticket_text2;
          status = ComValinaNet.GetTicket(ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT, out ticket_text2);
          if (status == 0)
          {
            NotifyTicket(ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT, ticket_text2);
          }

          int recordStatus = m_RecordStatus;
          uint recordAmount = m_RecordAmount;
          setCurrentState(eTerminalState.Idle);
          NotifyRecordDone(recordStatus, recordAmount);  // notify received status and record amount
        }
      }
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
    }

    // ------------------------------------------------
    private void StatusPollThreadMain()
    {
      // Starts at NOT_CONNECTED, so a first reading of NOT_CONNECTED is not logged. Polls every 100 ms
      // whether or not the port is open.
      ComValinaNet.eComValinaState OldCBTermState = ComValinaNet.eComValinaState.NOT_CONNECTED;
      ComValinaNet.eComValinaState NewCBTermState;
      int threadPollInterval = 100; // 100ms

      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StatusPollThreadMain() start");
      for (; ; )
      {
        // The wait on the end event doubles as the poll delay, so Dispose stops this loop within
        // about 100 ms plus one GetCurrentState call.
        if (m_endThreadEvent.WaitOne(threadPollInterval))
        {
          LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
          break;
        }

        // poll state
        NewCBTermState = ComValinaNet.GetCurrentState();
        // Only transitions are acted on: staying in CARD_INSERTED raises InsertedCard once, and it
        // can fire again only after the state leaves and returns.
        if (NewCBTermState != OldCBTermState)
        {
          LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + NewCBTermState.ToString() + ", previously was " + OldCBTermState.ToString());
          if (NewCBTermState == ComValinaNet.eComValinaState.CARD_INSERTED)	// si le nouvel etat est CARD_INSERTED, alors carte insérée
          {
            NotifyInsertedCard(true);
          }
          OldCBTermState = NewCBTermState;
        }
      }
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StatusPollThreadMain() exited");
    }

    // ------------------------------------------------
    private void setCurrentState(eTerminalState newState)
    {
      // Wakes any WaitForAutorisationEnd caller, then raises StatusChange on the current thread;
      // m_stateChangeEvent is tested for null because Dispose clears it.
      LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + newState.ToString() + ", previously was" + m_currentState.ToString());
      m_currentState = newState;
      if (m_stateChangeEvent != null)
      {
        m_stateChangeEvent.Set();
      }
      NotifyStatusChange(newState);
    }

    // ------------------------------------------------
    private int StartupProcedure()
    {
      // Returns 0 when the terminal reports IDLE and at least one application answers, -1
      // when the terminal is not idle, -2 when neither application is present, and otherwise the
      // GetAppState error. NFC is only queried if the EMV check succeeded.
      var state = ComValinaNet.GetCurrentState();
      if (state != ComValinaNet.eComValinaState.IDLE)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() failed, expected terminal state IDLE, currently is " + state.ToString());
        return -1;
      }

      // fetch application state
      m_EMVAppPresent = true;
      m_NFCAppPresent = true;
      ComValinaNet.sComValinaApplicationState appState = new ComValinaNet.sComValinaApplicationState();
      int status = ComValinaNet.GetAppState(ComValinaNet.eComValinaapplicationNumber.APPLICATION_EMV, out appState);
      if (status == 6161) // app EMV pas présente dans la CB
      {
        status = 0; // set status pour ne pas arrêter le threadPoolingMain
        m_EMVAppPresent = false; // set application EMV absente
      }
      if (status == 0)
      {
        status = ComValinaNet.GetAppState(ComValinaNet.eComValinaapplicationNumber.APPLICATION_NFC, out appState);
        if (status == 6161) // app NFC pas présente dans la CB
        {
          status = 0; // set status pour ne pas arrêter le threadPoolingMain
          m_NFCAppPresent = false; // set application NFC Absente
        }
      }
      // Reached with status 0 only when both queries reported 6161.
      if ((status == 0) && (!(m_EMVAppPresent)) && (!(m_NFCAppPresent))) // si les 2 applications sont absentes StartupProcedure failed
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR no active application found");
        status = -2; // set error pour ne pas que le threadPoolingMain continue
        return status;
      }
      if (status != 0)
      {
        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() getAppState failed with err " + status.ToString());
      }
      return status;
    }

    /// <summary>
    /// Cleared by Dispose after a successful join; DoAutorisation and the record methods refuse to
    /// start once it is null.
    /// </summary>
    private Thread? m_threadHandle;
    private Thread? m_statusThreadHandle;
    private AutoResetEvent m_stateChangeEvent = new AutoResetEvent(false);
    private ManualResetEvent m_endThreadEvent = new ManualResetEvent(false);
    private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false);

    /// <summary>
    /// Assigned from the constructor argument and read only when opening the port.
    /// </summary>
    private ValinaParam? m_param;

    /// <summary>
    /// Last clearing date seen per application; null until the first idle poll that returns one.
    /// </summary>
    private String? m_LastEMVClearingDate;
    private String? m_LastNFCClearingDate;
    /// <summary>
    /// Set by StartupProcedure; the idle poll queries only applications marked present.
    /// </summary>
    private bool m_EMVAppPresent = false;
    private bool m_NFCAppPresent = false;

    /// <summary>
    /// Starts at NotInitialised, the enum's first member.
    /// </summary>
    private eTerminalState m_currentState;

    private uint m_AutorisationAmount;

    /// <summary>
    /// -1 marks no result yet; DoAutorisation resets it to -1 as well.
    /// </summary>
    private int m_AutorisationStatus = -1;

    private uint m_RecordAmount;

    /// <summary>
    /// Reset to -1 by DoAutorisation and by both record methods before a record starts.
    /// </summary>
    private int m_RecordStatus = -1;

    // ------------------------------------------------
    private void NotifyInsertedCard(bool inserted)
    {
      // Handlers run synchronously on the status polling thread.
      if (InsertedCard != null)
      {
        InsertedCard(inserted);
      }
    }

    private void NotifyStatusChange(eTerminalState newState)
    {
      if (StatusChange != null)
      {
        StatusChange(newState);
      }
    }

    /// <summary>
    /// Raised on the polling thread.
    /// </summary>
    private void NotifyPaymentDone(int status, uint amount)
    {
      if (PaymentDone != null)
      {
        PaymentDone(status, amount);
      }
    }

    private void NotifyRecordDone(int status, uint amount)
    {
      if (RecordDone != null)
      {
        RecordDone(status, amount);
      }
    }

    /// <summary>
    /// Raised from the polling thread, or from the caller's thread for DoRecordSynchronous.
    /// </summary>
    private void NotifyTicket(ComValinaNet.eComValinaTypeTicket ticketType, String ticketText)
    {
      if (Ticket != null)
      {
        Ticket(ticketType, ticketText);
      }
    }
  }
}
