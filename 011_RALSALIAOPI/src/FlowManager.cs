using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web;


namespace RALSALIA.OPI
{
    /// <summary>
    /// 
    /// FlowManager:
    /// work-flow based communication-client for the OPI terminal protocol using TCP/IP socket communication
    /// 
    /// </summary>
    public partial class FlowManager
    {
        private string m_IPAddress;
        private int m_IPPort0a = 0;
        private int m_IPPort1a = 0;
        private int m_IPPort0b = 0;
        private int m_IPPort1b = 0;
        /// <summary>
        /// Matches the 60-second floor applied in InitializeFlowManager.
        /// </summary>
        private int m_TimeOut = 60;
        /// <summary>
        /// Field defaults equal the minimums enforced by the timeout setters and SetInitialTimeOut.
        /// They stay within range because m_TimeOut is never below 60.
        /// </summary>
        private int m_TimeOutInitialDeviceRequest = 10;
        private int m_TimeOutGetStatus = 5;
        private int m_TimeOutGetMenu = 5;

        private EventPad m_EP = null;

        private string m_MerchantPassword = "99999";

        /// <summary>
        /// RequestAbort sets this flag. ClearAbortFlags is the only shown code that resets it.
        /// </summary>
        private bool m_AbortRequested = false;
        /// <summary>
        /// While this flag is true, RequestAbort is ignored. ClearAbortFlags resets it.
        /// </summary>
        private bool m_AbortProcessed = false;

        /// <summary>
        /// Holds the last request ID sent, or the one before the first ID to be used.
        /// </summary>
        private int m_RequestID;
        private bool m_Busy = false;

        #region exception events

        /// <summary>
        /// Event for cashier display exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler CashierDisplay;

        /// <summary>
        /// Event for customer display exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler CustomerDisplay;

        /// <summary>
        /// Event for printer exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler Printer;

        /// <summary>
        /// Event for journal printer exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler JournalPrinter;

        /// <summary>
        /// Event for EJournal exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler EJournal;

        /// <summary>
        /// Event for delivery box exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler DeliveryBox;

        /// <summary>
        /// Event for unknown exceptions during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler Unknown;

        /// <summary>
        /// Event for abort operation response by terminal during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler AbortResponse;

        /// <summary>
        /// Event for end of message flow during operations of FlowManager
        /// </summary>
        public event FlowManagerEventHandler FlowEnded;

        #endregion

        #region event invoking

        /// <summary>
        /// Method for invoking the CashierDisplay event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnCashierDisplay(FlowManagerEventArgs e)
        {
            // Raising an event with no handlers attached does nothing. Every On... method below
            // follows the same pattern.
            if (CashierDisplay != null)
                CashierDisplay(this, e);
        }

        /// <summary>
        /// Method for invoking the CustomerDisplay event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnCustomerDisplay(FlowManagerEventArgs e)
        {
            if (CustomerDisplay != null)
                CustomerDisplay(this, e);
        }

        /// <summary>
        /// Method for invoking the Printer event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnPrinter(FlowManagerEventArgs e)
        {
            if (Printer != null)
                Printer(this, e);
        }

        /// <summary>
        /// Method for invoking the JournalPrinter event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnJournalPrinter(FlowManagerEventArgs e)
        {
            if (JournalPrinter != null)
                JournalPrinter(this, e);
        }

        /// <summary>
        /// Method for invoking the EJournal event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnEJournal(FlowManagerEventArgs e)
        {
            if (EJournal != null)
                EJournal(this, e);
        }

        /// <summary>
        /// Method for invoking the DeliveryBox event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnDeliveryBox(FlowManagerEventArgs e)
        {
            if (DeliveryBox != null)
                DeliveryBox(this, e);
        }

        /// <summary>
        /// Method for invoking the Unknown event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnUnknown(FlowManagerEventArgs e)
        {
            if (Unknown != null)
                Unknown(this, e);
        }

        /// <summary>
        /// Method for invoking the AbortResponse event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnAbortResponse(FlowManagerEventArgs e)
        {
            if (AbortResponse != null)
                AbortResponse(this, e);
        }

        /// <summary>
        /// Method for invoking the FlowEnded event of FlowManager
        /// </summary>
        /// <param name="e">FlowManagerEventArgs</param>
        protected virtual void OnFlowEnded(FlowManagerEventArgs e)
        {
            if (FlowEnded != null)
                FlowEnded(this, e);
        }
        #endregion


        #region constructors
        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, string LogFileName)
        {
            // The two-port form reuses IPPort0/IPPort1 for the b connection. It starts request IDs
            // from 0, uses log level 1 and split size 2, and sends the default merchant password.
            // The other constructors differ only in which of these values the caller supplies.
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, 0, LogFileName, 1, 2, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, string LogFileName, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, 0, LogFileName, 1, 2, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, int InitialRequestID, string LogFileName)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, InitialRequestID, LogFileName, 1, 2, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, int InitialRequestID, string LogFileName, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, InitialRequestID, LogFileName, 1, 2, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs, default = 2</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, string LogFileName, int LogLevel, int LogSplitSize)
        {
            // Caller-supplied log level and split size are clamped in InitializeFlowManager, not
            // here.
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, 0, LogFileName, LogLevel, LogSplitSize, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs, default = 2</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, string LogFileName, int LogLevel, int LogSplitSize, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, 0, LogFileName, LogLevel, LogSplitSize, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, int InitialRequestID, string LogFileName, int LogLevel, int LogSplitSize)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, InitialRequestID, LogFileName, LogLevel, LogSplitSize, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0">IP-port for 1st socket</param>
        /// <param name="IPPort1">IP-port for 2nd socket</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0, int IPPort1, int Timeout, int InitialRequestID, string LogFileName, int LogLevel, int LogSplitSize, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0, IPPort1, IPPort0, IPPort1, Timeout, InitialRequestID, LogFileName, LogLevel, LogSplitSize, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, string LogFileName)
        {
            // The four-port form gives the second connection its own ports. The remaining defaults
            // are the same as in the two-port form.
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, 0, LogFileName, 1, 2, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, string LogFileName, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, 0, LogFileName, 1, 2, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, int InitialRequestID, string LogFileName)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, InitialRequestID, LogFileName, 1, 2, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, int InitialRequestID, string LogFileName, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, InitialRequestID, LogFileName, 1, 2, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, string LogFileName, int LogLevel, int LogSplitSize)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, 0, LogFileName, LogLevel, LogSplitSize, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, string LogFileName, int LogLevel, int LogSplitSize, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, 0, LogFileName, LogLevel, LogSplitSize, MerchantPassword);
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, int InitialRequestID, string LogFileName, int LogLevel, int LogSplitSize)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, InitialRequestID, LogFileName, LogLevel, LogSplitSize, "99999");
        }

        /// <summary>
        /// FlowManager's constructor.
        /// Initializes the flow manager variables
        /// </summary>
        /// <param name="TerminalIPAddress">IP-address of the OPI terminal to which to connect</param>
        /// <param name="IPPort0a">IP-port for 1st socket for 1st connection</param>
        /// <param name="IPPort1a">IP-port for 2nd socket for 1st connection</param>
        /// <param name="IPPort0b">IP-port for 1st socket for 2nd connection</param>
        /// <param name="IPPort1b">IP-port for 2nd socket for 2nd connection</param>
        /// <param name="Timeout">Timeout in seconds for OPI operations</param>
        /// <param name="InitialRequestID">Initial ID for the first request the communicaton-client will send, default = 0</param>
        /// <param name="LogFileName">Filename of the log file to use for logging</param>
        /// <param name="LogLevel">Level of logging details to use for logging</param>
        /// <param name="LogSplitSize">Maximum size of the log file in MBs when the actual log file is split up into multiple logs</param>
        /// <param name="MerchantPassword">Password which must be sent to terminal with GetStatus, default = "99999"</param>
        public FlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, int InitialRequestID, string LogFileName, int LogLevel, int LogSplitSize, string MerchantPassword)
        {
            InitializeFlowManager(TerminalIPAddress, IPPort0a, IPPort1a, IPPort0b, IPPort1b, Timeout, InitialRequestID, LogFileName, LogLevel, LogSplitSize, MerchantPassword);
        }
        #endregion

        /// <summary>
        /// All constructors funnel into this method. Every setting is clamped or defaulted here
        /// before the log file is created, so the logged header shows the values actually in
        /// effect.
        /// </summary>
        private void InitializeFlowManager(string TerminalIPAddress, int IPPort0a, int IPPort1a, int IPPort0b, int IPPort1b, int Timeout, int InitialRequestID, string LogFileName, int LogLevel, int LogSplitSize, string MerchantPassword)
        {
            // set the variables
            m_IPAddress = TerminalIPAddress;
            // Two-port constructors pass the same pair here and below, so the a and b connections
            // then share ports.
            m_IPPort0a = IPPort0a;
            m_IPPort1a = IPPort1a;
            m_IPPort0b = IPPort0b;
            m_IPPort1b = IPPort1b;
            // Timeouts under 60 seconds are raised to 60, e.g. 30 becomes 60 and 90 stays 90. This
            // floor keeps m_TimeOut at or above every per-request minimum, so the clamps in the
            // timeout setters always have a valid range.
            if (Timeout >= 60)
            {
                m_TimeOut = Timeout;
            }
            else
            {
                m_TimeOut = 60;
            }
            if (InitialRequestID > 0)
            {
                // Stores the ID before the first one to be used, e.g. InitialRequestID 5 stores 4.
                // Until a request is sent, CurrentRequestID therefore returns InitialRequestID -
                // 1.
                m_RequestID = InitialRequestID - 1; // increment the RequestID in send-GetRequest, so store always the previous one
            }
            else
            {
                // Zero and negative starting IDs are treated alike. Both store 0, so the header
                // logs 1 as the initial request ID.
                m_RequestID = 0;
            }

            // loglevel
            if (LogLevel < 0) LogLevel = 0;
            else
                if (LogLevel > 2) LogLevel = 2;

            // logsplitsize
            if (LogSplitSize < 0)
                LogSplitSize = 0;
            else
            {
                // Log split size is clamped to 0..10 and log level to 0..2 rather than rejected,
                // e.g. a split size of 25 becomes 10 and a level of -1 becomes 0. Constructors
                // that take no log settings pass level 1 and split size 2.
                if (LogSplitSize > 10)
                    LogSplitSize = 10;
            }

            // merchantpassword
            if (MerchantPassword == "")
                m_MerchantPassword = "99999";
            else
                m_MerchantPassword = MerchantPassword;

            // create the logfile
            m_EP = new EventPad(LogFileName, true, "yyyy.MM.dd HH:mm:ss", LogLevel, LogSplitSize);
            // Only an empty merchant password is replaced by the default above. A null password is
            // stored as passed.
            m_EP.WriteEvent(EventPad.EventType.Info, "------------------------------------", true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "----- Flow manager initialized -----", true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "------------------------------------", true, 2);
            // Logs the version of this library's assembly, not the version of the calling
            // application.
            m_EP.WriteEvent(EventPad.EventType.Info, "Version =             " + Assembly.GetExecutingAssembly().GetName().Version.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "Terminal IP address = " + m_IPAddress, true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "IP port 0a =          " + m_IPPort0a.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "IP port 1a =          " + m_IPPort1a.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "IP port 0b =          " + m_IPPort0b.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "IP port 1b =          " + m_IPPort1b.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "Timeout =             " + m_TimeOut.ToString(), true, 2);
            // m_RequestID holds the previous ID, so adding 1 logs the ID the first request is
            // meant to use.
            m_EP.WriteEvent(EventPad.EventType.Info, "Initial request ID =  " + (m_RequestID + 1).ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "Log filename =        " + LogFileName, true, 2);
            // These lines log the clamped log level and split size, not the raw constructor
            // arguments.
            m_EP.WriteEvent(EventPad.EventType.Info, "Log level =           " + LogLevel.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "Log split size =      " + LogSplitSize.ToString(), true, 2);
            m_EP.WriteEvent(EventPad.EventType.Info, "------------------------------------", true, 2);
        }


        #region public methods and properties

        /// <summary>
        /// Gets the IP-address of the OPI terminal to which to send the requests
        /// </summary>
        public string TerminalIPAddress
        {
            get
            {
                return m_IPAddress;
            }
        }


        /// <summary>
        /// Gets the IP-port for 1st socket for 1st connection
        /// </summary>
        public int IPPort0a
        {
            get
            {
                return m_IPPort0a;
            }
        }


        /// <summary>
        /// Gets the IP-port for 2nd socket for 1st connection
        /// </summary>
        public int IPPort1a
        {
            get
            {
                return m_IPPort1a;
            }
        }
        /// <summary>
        /// Gets the IP-port for 1st socket for 2nd connection
        /// </summary>
        public int IPPort0b
        {
            get
            {
                return m_IPPort0b;
            }
        }

        /// <summary>
        /// Gets the IP-port for 2nd socket for 2nd connection
        /// </summary>
        public int IPPort1b
        {
            get
            {
                return m_IPPort1b;
            }
        }

        /// <summary>
        /// Gets the timeout seconds for network OPI operations
        /// </summary>
        public int Timeout
        {
            get
            {
                return m_TimeOut;
            }
        }


        /// <summary>
        /// Gets or sets the timeout (in seconds) for the initial device request (22000#) to start an OPI flow
        /// Minimum is 10 seconds for the initial device request
        /// Initial device request timeout can NEVER exceed the overall configured timeout for the OPI flows
        /// </summary>
        public int TimeOutInitialDeviceRequest
        {
            get
            {
                return m_TimeOutInitialDeviceRequest;
            }
            set
            {
                // The lower bound is checked first, then the upper bound of m_TimeOut, e.g. 3
                // gives 10 and 120 gives 60 when Timeout is 60. Values are clamped rather than
                // rejected, so reading the property back may return a different value than was
                // set.
                if (value < 10)
                {
                    m_TimeOutInitialDeviceRequest = 10;
                    return;
                }
                // The cap follows m_TimeOut, which cannot change after construction, so a value
                // accepted here stays within the overall timeout.
                if (value > m_TimeOut)
                {
                    m_TimeOutInitialDeviceRequest = m_TimeOut;
                    return;
                }
                m_TimeOutInitialDeviceRequest = value;
            }
        }


        /// <summary>
        /// Gets or sets the timeout (in seconds) for the initial GetStatus request to end OPI flows
        /// Minimum is 5 seconds for the initial GetStatus request
        /// Initial GetStatus timeout can NEVER exceed the overall configured timeout for the OPI flows
        /// </summary>
        public int TimeOutGetStatus
        {
            get
            {
                return m_TimeOutGetStatus;
            }
            set
            {
                // Same clamping as TimeOutInitialDeviceRequest, with a floor of 5 seconds, e.g. 0
                // gives 5.
                if (value < 5)
                {
                    m_TimeOutGetStatus = 5;
                    return;
                }
                if (value > m_TimeOut)
                {
                    m_TimeOutGetStatus = m_TimeOut;
                    return;
                }
                m_TimeOutGetStatus = value;
            }
        }


        /// <summary>
        /// Gets or sets the timeout (in seconds) for the initial GetMenu request to for FlowCardService
        /// Minimum is 5 seconds for the initial GetMenu request
        /// Initial GetMenu timeout can NEVER exceed the overall configured timeout for the OPI flows
        /// </summary>
        public int TimeOutGetMenu
        {
            get
            {
                return m_TimeOutGetMenu;
            }
            set
            {
                // Same clamping as TimeOutGetStatus: floor of 5 seconds, cap of m_TimeOut.
                if (value < 5)
                {
                    m_TimeOutGetMenu = 5;
                    return;
                }
                if (value > m_TimeOut)
                {
                    m_TimeOutGetMenu = m_TimeOut;
                    return;
                }
                m_TimeOutGetMenu = value;
            }
        }


        /// <summary>
        /// Gets the Request ID of the request that was sent as last request to the OPI terminal
        /// </summary>
        public int CurrentRequestID
        {
            get
            {
                // Before any request is sent, this returns InitialRequestID - 1, or 0 when no
                // positive initial ID was given.
                return m_RequestID;
            }
        }


        /// <summary>
        /// Gets the current filename of the FlowManager log file
        /// </summary>
        public string LogFileName
        {
            get
            {
                // Read from the log object rather than from the constructor argument.
                return m_EP.FileName;
            }
        }


        /// <summary>
        /// Gets the log level used by the FlowManager log file
        /// </summary>
        public int LogLevel
        {
            get
            {
                // Returns the level held by the log object, which is the clamped value from
                // construction.
                return m_EP.LogLevel;
            }
        }


        /// <summary>
        /// Gets the merchant password used by the FlowManager
        /// </summary>
        public string MerchantPassword
        {
            get
            {
                return m_MerchantPassword;
            }
        }


        /// <summary>
        /// Gets the flag indicating whether or not a flow abort has been requested for the current OPI flow
        /// </summary>
        public bool AbortRequested
        {
            get
            {
                return m_AbortRequested;
            }
        }


        /// <summary>
        /// Gets the flag indicating whether or not the flow abort request has been processed by the terminal
        /// </summary>
        public bool AbortProcessed
        {
            get
            {
                return m_AbortProcessed;
            }
        }


        /// <summary>
        /// Gets the flag indicating whether or not the current flow is in a flow or not
        /// </summary>
        public bool Busy
        {
            get
            {
                return m_Busy;
            }
        }


        /// <summary>
        /// Sets the initial timeouts used during OPI flows
        /// </summary>
        /// <param name="TimeOutInitialDeviceRequest">For the initial device request function</param>
        /// <param name="TimeOutGetStatus">For the initial GetStatus request function</param>
        /// <param name="TimeOutGetMenu">For the GetMenu request function</param>
        public void SetInitialTimeOut(int TimeOutInitialDeviceRequest, int TimeOutGetStatus, int TimeOutGetMenu)
        {
            // initial device request timeout
            if (TimeOutInitialDeviceRequest < 10)
            {
                // Each of the three values is clamped independently with the same bounds as the
                // matching property setter. An out-of-range argument never raises an error.
                m_TimeOutInitialDeviceRequest = 10;
            }
            else
                if (TimeOutInitialDeviceRequest > m_TimeOut)
                {
                    m_TimeOutInitialDeviceRequest = m_TimeOut;
                }
                else
                {
                    m_TimeOutInitialDeviceRequest = TimeOutInitialDeviceRequest;
                }

            // initial GetStatus request timeout
            if (TimeOutGetStatus < 5)
            {
                m_TimeOutGetStatus = 5;
            }
            else
                if (TimeOutGetStatus > m_TimeOut)
                {
                    m_TimeOutGetStatus = m_TimeOut;
                }
                else
                {
                    m_TimeOutGetStatus = TimeOutGetStatus;
                }

            // initial GetMenu request timeout
            if (TimeOutGetMenu < 5)
            {
                m_TimeOutGetMenu = 5;
            }
            else
                if (TimeOutGetMenu > m_TimeOut)
                {
                    m_TimeOutGetMenu = m_TimeOut;
                }
                else
                {
                    m_TimeOutGetMenu = TimeOutGetMenu;
                }
        }


        /// <summary>
        /// Pings the actual OPI terminal
        /// </summary>
        /// <returns>True if the OPI terminal is reachable, false if not</returns>
        public bool PingTerminal()
        {
            bool blnResult = false;
            // This overload has no explicit timeout, so Ping.Send uses its built-in default.
            System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping();
            try
            {
                System.Net.NetworkInformation.PingReply r = p.Send(m_IPAddress);
                if (r.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    blnResult = true;
                }
                else
                {
                    blnResult = false;
                }
            }
            catch
            {
                // Any exception from Ping, e.g. an unresolvable host name or a null address, is
                // reported as unreachable rather than thrown.
                blnResult = false;
            }
            return blnResult;
        }


        /// <summary>
        /// Pings the actual OPI terminal
        /// </summary>
        /// <param name="Timeout">Timeout in milliseconds for pinging the OPI terminal</param>
        /// <returns>True if the OPI terminal is reachable, false if not</returns>
        public bool PingTerminal(int Timeout)
        {
            bool blnResult = false;
            System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping();
            try
            {
                // This Timeout is in milliseconds, unlike the seconds used for the OPI timeouts,
                // e.g. 1000 waits one second.
                System.Net.NetworkInformation.PingReply r = p.Send(m_IPAddress, Timeout);
                if (r.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    blnResult = true;
                }
                else
                {
                    blnResult = false;
                }
            }
            catch
            {
                blnResult = false;
            }
            return blnResult;
        }


        /// <summary>
        /// Clear abort request and processed flags, call this function AFTER the FlowManager is created and in opi_create BEFORE the flow execution method is called   
        /// </summary>
        public void ClearAbortFlags()
        {
            // Resets both flags. Only after this does RequestAbort take effect again for a flow
            // whose abort was already processed.
            m_AbortRequested = false;
            m_AbortProcessed = false;
        }


        /// <summary>
        /// With this function a global abort flow request can be set, 
        /// the abort is executed in the next state of an OPI flow (before an OPI request is sent to the terminal)
        /// Also with a status request the abort request will be performed
        /// 
        /// This function is not possible (and blocked by this class) to call when an abort is already processed and executed
        /// </summary>
        public void RequestAbort()
        {
            // Once an abort has been processed, further abort requests are dropped until
            // ClearAbortFlags is called.
            if (!m_AbortProcessed)
            {
                m_AbortRequested = true;
            }
        }


        /// <summary>
        /// Starts a CardService flow on the configured OPI terminal
        /// </summary>
        /// <param name="WorkstationID">ID for the workstation from where the flow is started</param>
        /// <param name="RequestType">Type of the Card Service request</param>
        /// <param name="LanguageCode">Language code to use for the terminal display</param>
        /// <param name="ShiftNumber">Actual shift</param>
        /// <param name="ClerkID">ID of the clerk initiating the flow</param>
        /// <param name="PrinterStatus">Status of the printer</param>
        /// <param name="JournalPrinterStatus">Status of the journal printer</param>
        /// <param name="EJournalStatus">Status of the EJournaling</param>
        /// <param name="Currency">Currency of the amount</param>
        /// <param name="TotalAmount">Amount</param>
        /// <returns>CardServiceResponse</returns>
        public RALSALIA.OPI.Message.CardServiceResponse StartCardServiceFlow(
            string WorkstationID,
            RALSALIA.OPI.Message.CardServiceRequestType RequestType,
            RALSALIA.OPI.Message.LanguageCode LanguageCode,
            int ShiftNumber,
            int ClerkID,
            RALSALIA.OPI.Message.PrinterStatus PrinterStatus,
            RALSALIA.OPI.Message.JournalPrinterStatus JournalPrinterStatus,
            RALSALIA.OPI.Message.EJournalStatus EJournalStatus,
            RALSALIA.OPI.Message.Currency Currency,
            decimal TotalAmount)
        {
            // Enum arguments are sent by their member names. The null placeholders must keep their
            // positions because the target overload is matched by argument order. The amount
            // format always has at least one integer digit and exactly two decimals, using the
            // current culture's decimal separator, e.g. 12.5 gives "12.50" and 0.004 gives "0.00".
            return StartCardServiceFlow(
                WorkstationID,
                RequestType.ToString(),
                LanguageCode.ToString(),
                ShiftNumber.ToString(),
                ClerkID.ToString(),
                PrinterStatus.ToString(),
                JournalPrinterStatus.ToString(),
                EJournalStatus.ToString(),
                null,   // TenderMedia not used in CardService
                null,   // EntryMode not used in CardService
                null,   // AcquirerDynamicText not used in CardService
                null,   // TenderMediaTransactionCounter not used in CardService
                null,   // PINCode not used in CardService
                null,   // CashbackAmount not used in CardService
                null,   // PurchaseAmount not used in CardService
                null,   // TransactionReferenceNumber not used in CardService
                null,   // Not used in CardService, OPI parameter is operation ID
                null,   // Not used now
                Currency.ToString(),    // strCurrency
                TotalAmount.ToString("#########0.00"));    // strTotalAmount            
        }


        /// <summary>
        /// Starts a CardService flow on the configured OPI terminal
        /// </summary>
        /// <param name="WorkstationID">ID for the workstation from where the flow is started</param>
        /// <param name="RequestType">Type of the Card Service request</param>
        /// <param name="ReferenceNumber">Reference number (Transaction number for CardService, star-ed value in CardInformation, ID for GetStatus, embedded value in request)</param>
        /// <param name="LanguageCode">Language code to use for the terminal display</param>
        /// <param name="ShiftNumber">Actual shift</param>
        /// <param name="ClerkID">ID of the clerk initiating the flow</param>
        /// <param name="PrinterStatus">Status of the printer</param>
        /// <param name="JournalPrinterStatus">Status of the journal printer</param>
        /// <param name="EJournalStatus">Status of the EJournaling</param>
        /// <param name="Currency">Currency of the amount</param>
        /// <param name="TotalAmount">Amount</param>
        /// <returns>CardServiceResponse</returns>
        public RALSALIA.OPI.Message.CardServiceResponse StartCardServiceFlow(
            string WorkstationID,
            RALSALIA.OPI.Message.CardServiceRequestType RequestType,
            int ReferenceNumber,
            RALSALIA.OPI.Message.LanguageCode LanguageCode,
            int ShiftNumber,
            int ClerkID,
            RALSALIA.OPI.Message.PrinterStatus PrinterStatus,
            RALSALIA.OPI.Message.JournalPrinterStatus JournalPrinterStatus,
            RALSALIA.OPI.Message.EJournalStatus EJournalStatus,
            RALSALIA.OPI.Message.Currency Currency,
            decimal TotalAmount)
        {
            // The reference number goes directly after the request type. The otherwise identical
            // overload above has no such slot.
            return StartCardServiceFlow(
                WorkstationID,
                RequestType.ToString(),
                ReferenceNumber.ToString(),
                LanguageCode.ToString(),
                ShiftNumber.ToString(),
                ClerkID.ToString(),
                PrinterStatus.ToString(),
                JournalPrinterStatus.ToString(),
                EJournalStatus.ToString(),
                null,   // TenderMedia not used in CardService
                null,   // EntryMode not used in CardService
                null,   // AcquirerDynamicText not used in CardService
                null,   // TenderMediaTransactionCounter not used in CardService
                null,   // PINCode not used in CardService
                null,   // CashbackAmount not used in CardService
                null,   // PurchaseAmount not used in CardService
                null,   // TransactionReferenceNumber not used in CardService
                null,   // Not used in CardService, OPI parameter is operation ID
                null,   // Not used now
                Currency.ToString(),    // strCurrency
                TotalAmount.ToString("#########0.00"));    // strTotalAmount
        }


        /// <summary>
        /// Starts a CardService flow on the configured OPI terminal
        /// </summary>
        /// <param name="WorkstationID">ID for the workstation from where the flow is started</param>
        /// <param name="RequestType">Type of the Card Service request</param>
        /// <param name="LanguageCode">Language code to use for the terminal display</param>
        /// <param name="TrxReferenceNumber">Transaction number, INTERNALLY USED TO FILTER COMPLETION RECEIPT (required at ShowCompletionReference, ignored otherwise)</param>
        /// <param name="ShiftNumber">Actual shift</param>
        /// <param name="ClerkID">ID of the clerk initiating the flow</param>
        /// <param name="PrinterStatus">Status of the printer</param>
        /// <param name="JournalPrinterStatus">Status of the journal printer</param>
        /// <param name="EJournalStatus">Status of the EJournaling</param>
        /// <param name="Currency">Currency of the amount</param>
        /// <param name="TotalAmount">Amount</param>
        /// <param name="CardCircuits">Card circuits to process</param>
        /// <returns>CardServiceResponse</returns>
        public RALSALIA.OPI.Message.CardServiceResponse StartCardServiceFlow(
            string WorkstationID,
           RALSALIA.OPI.Message.CardServiceRequestType RequestType,
           RALSALIA.OPI.Message.LanguageCode LanguageCode,
           long TrxReferenceNumber,
           int ShiftNumber,
           int ClerkID,
           RALSALIA.OPI.Message.PrinterStatus PrinterStatus,
           RALSALIA.OPI.Message.JournalPrinterStatus JournalPrinterStatus,
           RALSALIA.OPI.Message.EJournalStatus EJournalStatus,
           RALSALIA.OPI.Message.Currency Currency,
           decimal TotalAmount,
           string CardCircuits)
        {
            // The transaction reference number follows the language code. Card circuits are split
            // on ';', e.g. "A;B" gives two entries, a trailing ';' adds an empty last entry, and a
            // null string throws before any request is made.
            return StartCardServiceFlow(
                WorkstationID,
                RequestType.ToString(),
                LanguageCode.ToString(),
                TrxReferenceNumber.ToString(),
                ShiftNumber.ToString(),
                ClerkID.ToString(),
                PrinterStatus.ToString(),
                JournalPrinterStatus.ToString(),
                EJournalStatus.ToString(),
                null,   // TenderMedia not used in CardService
                null,   // EntryMode not used in CardService
                null,   // AcquirerDynamicText not used in CardService
                null,   // TenderMediaTransactionCounter not used in CardService
                null,   // PINCode not used in CardService
                null,   // CashbackAmount not used in CardService
                null,   // PurchaseAmount not used in CardService
                null,   // TransactionReferenceNumber not used in CardService
                null,   // Not used in CardService, OPI parameter is operation ID
                null,   // Not used now
                Currency.ToString(),    // strCurrency
                TotalAmount.ToString("#########0.00"),   // strTotalAmount
                CardCircuits.Split(';'));   // strCardCircuit     
        }


        /// <summary>
        /// Starts a CardService flow on the configured OPI terminal
        /// </summary>
        /// <param name="WorkstationID">ID for the workstation from where the flow is started</param>
        /// <param name="RequestType">Type of the Card Service request</param>
        /// <param name="ReferenceNumber">Reference number (Transaction number for CardService, star-ed value in CardInformation, ID for GetStatus, embedded value in request)</param>
        /// <param name="LanguageCode">Language code to use for the terminal display</param>
        /// <param name="TrxReferenceNumber">Transaction number, INTERNALLY USED TO FILTER COMPLETION RECEIPT (required at ShowCompletionReference, ignored otherwise)</param>
        /// <param name="ShiftNumber">Actual shift</param>
        /// <param name="ClerkID">ID of the clerk initiating the flow</param>
        /// <param name="PrinterStatus">Status of the printer</param>
        /// <param name="JournalPrinterStatus">Status of the journal printer</param>
        /// <param name="EJournalStatus">Status of the EJournaling</param>
        /// <param name="Currency">Currency of the amount</param>
        /// <param name="TotalAmount">Amount</param>
        /// <param name="CardCircuits">Card circuits to process</param>
        /// <returns>CardServiceResponse</returns>
        public RALSALIA.OPI.Message.CardServiceResponse StartCardServiceFlow(
            string WorkstationID,
            RALSALIA.OPI.Message.CardServiceRequestType RequestType,
            int ReferenceNumber,
            RALSALIA.OPI.Message.LanguageCode LanguageCode,
            long TrxReferenceNumber,
            int ShiftNumber,
            int ClerkID,
            RALSALIA.OPI.Message.PrinterStatus PrinterStatus,
            RALSALIA.OPI.Message.JournalPrinterStatus JournalPrinterStatus,
            RALSALIA.OPI.Message.EJournalStatus EJournalStatus,
            RALSALIA.OPI.Message.Currency Currency,
            decimal TotalAmount,
            string CardCircuits)
        {
            // This combines both reference numbers: ReferenceNumber after the request type and
            // TrxReferenceNumber after the language code, with card circuits split on ';' as
            // above.
            return StartCardServiceFlow(
                WorkstationID,
                RequestType.ToString(),
                ReferenceNumber.ToString(),
                LanguageCode.ToString(),
                TrxReferenceNumber.ToString(),
                ShiftNumber.ToString(),
                ClerkID.ToString(),
                PrinterStatus.ToString(),
                JournalPrinterStatus.ToString(),
                EJournalStatus.ToString(),
                null,   // TenderMedia not used in CardService
                null,   // EntryMode not used in CardService
                null,   // AcquirerDynamicText not used in CardService
                null,   // TenderMediaTransactionCounter not used in CardService
                null,   // PINCode not used in CardService
                null,   // CashbackAmount not used in CardService
                null,   // PurchaseAmount not used in CardService
                null,   // TransactionReferenceNumber not used in CardService
                null,   // Not used in CardService, OPI parameter is operation ID
                null,   // Not used now
                Currency.ToString(),    // strCurrency
                TotalAmount.ToString("#########0.00"),   // strTotalAmount
                CardCircuits.Split(';'));   // strCardCircuit     
        }


        /// <summary>
        /// Starts a CardService flow on the configured OPI terminal
        /// </summary>
        /// <param name="WorkstationID">ID for the workstation from where the flow is started</param>
        /// <param name="RequestType">Type of the Card Service request</param>
        /// <param name="LanguageCode">Language code to use for the terminal display</param>
        /// <param name="TrxReferenceNumber">Transaction number, INTERNALLY USED TO FILTER COMPLETION RECEIPT (required at ShowCompletionReference, ignored otherwise)</param>
        /// <param name="ShiftNumber">Actual shift</param>
        /// <param name="ClerkID">ID of the clerk initiating the flow</param>
        /// <param name="PrinterStatus">Status of the printer</param>
        /// <param name="JournalPrinterStatus">Status of the journal printer</param>
        /// <param name="EJournalStatus">Status of the EJournaling</param>
        /// <param name="Currency">Currency of the amount</param>
        /// <param name="TotalAmount">Amount</param>
        /// <param name="CardCircuits">Card circuits to process in sequence</param>
        /// <returns>CardServiceResponse</returns>
        public RALSALIA.OPI.Message.CardServiceResponse StartCardServiceFlow(
            string WorkstationID,
            RALSALIA.OPI.Message.CardServiceRequestType RequestType,
            RALSALIA.OPI.Message.LanguageCode LanguageCode,
            long TrxReferenceNumber,
            int ShiftNumber,
            int ClerkID,
            RALSALIA.OPI.Message.PrinterStatus PrinterStatus,
            RALSALIA.OPI.Message.JournalPrinterStatus JournalPrinterStatus,
            RALSALIA.OPI.Message.EJournalStatus EJournalStatus,
            RALSALIA.OPI.Message.Currency Currency,
            decimal TotalAmount,
            string[] CardCircuits)
        {
            // The card circuit array is passed unchanged, in the caller's order, without
            // splitting.
            return StartCardServiceFlow(
                WorkstationID,
                RequestType.ToString(),
                LanguageCode.ToString(),
                TrxReferenceNumber.ToString(),
                ShiftNumber.ToString(),
                ClerkID.ToString(),
                PrinterStatus.ToString(),
                JournalPrinterStatus.ToString(),
                EJournalStatus.ToString(),
                null,   // TenderMedia not used in CardService
                null,   // EntryMode not used in CardService
                null,   // AcquirerDynamicText not used in CardService
                null,   // TenderMediaTransactionCounter not used in CardService
                null,   // PINCode not used in CardService
                null,   // CashbackAmount not used in CardService
                null,   // PurchaseAmount not used in CardService
                null,   // TransactionReferenceNumber not used in CardService
                null,   // Not used in CardService, OPI parameter is operation ID
                null,   // Not used now
                Currency.ToString(),    // strCurrency
                TotalAmount.ToString("#########0.00"),   // strTotalAmount
                CardCircuits);   // strCardCircuit     
        }


        /// <summary>
        /// Starts a CardService flow on the configured OPI terminal
        /// </summary>
        /// <param name="WorkstationID">ID for the workstation from where the flow is started</param>
        /// <param name="RequestType">Type of the Card Service request</param>
        /// <param name="ReferenceNumber">Reference number (Transaction number for CardService, star-ed value in CardInformation, ID for GetStatus, embedded value in request)</param>
        /// <param name="LanguageCode">Language code to use for the terminal display</param>
        /// <param name="TrxReferenceNumber">Transaction number, INTERNALLY USED TO FILTER COMPLETION RECEIPT (required at ShowCompletionReference, ignored otherwise)</param>
        /// <param name="ShiftNumber">Actual shift</param>
        /// <param name="ClerkID">ID of the clerk initiating the flow</param>
        /// <param name="PrinterStatus">Status of the printer</param>
        /// <param name="JournalPrinterStatus">Status of the journal printer</param>
        /// <param name="EJournalStatus">Status of the EJournaling</param>
        /// <param name="Currency">Currency of the amount</param>
        /// <param name="TotalAmount">Amount</param>
        /// <param name="CardCircuits">Card circuits to process in sequence</param>
        /// <returns>CardServiceResponse</returns>
        public RALSALIA.OPI.Message.CardServiceResponse StartCardServiceFlow(
            string WorkstationID,
            RALSALIA.OPI.Message.CardServiceRequestType RequestType,
            int ReferenceNumber,
            RALSALIA.OPI.Message.LanguageCode LanguageCode,
            long TrxReferenceNumber,
            int ShiftNumber,
            int ClerkID,
            RALSALIA.OPI.Message.PrinterStatus PrinterStatus,
            RALSALIA.OPI.Message.JournalPrinterStatus JournalPrinterStatus,
            RALSALIA.OPI.Message.EJournalStatus EJournalStatus,
            RALSALIA.OPI.Message.Currency Currency,
            decimal TotalAmount,
            string[] CardCircuits)
        {
            // Same as the overload above, plus ReferenceNumber after the request type. The card
            // circuit array is again passed unchanged.
            return StartCardServiceFlow(
                WorkstationID,
                RequestType.ToString(),
                ReferenceNumber.ToString(),
                LanguageCode.ToString(),
                TrxReferenceNumber.ToString(),
                ShiftNumber.ToString(),
                ClerkID.ToString(),
                PrinterStatus.ToString(),
                JournalPrinterStatus.ToString(),
                EJournalStatus.ToString(),
                null,   // TenderMedia not used in CardService
                null,   // EntryMode not used in CardService
                null,   // AcquirerDynamicText not used in CardService
                null,   // TenderMediaTransactionCounter not used in CardService
                null,   // PINCode not used in CardService
                null,   // CashbackAmount not used in CardService
                null,   // PurchaseAmount not used in CardService
                null,   // TransactionReferenceNumber not used in CardService
                null,   // Not used in CardService, OPI parameter is operation ID
                null,   // Not used now
                Currency.ToString(),    // strCurrency
                TotalAmount.ToString("#########0.00"),   // strTotalAmount
                CardCircuits);   // strCardCircuit     
        }


        #endregion
    }
}
