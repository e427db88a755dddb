/*
 * Loads a native payment-terminal library when the type is first used and exposes its exports as
 * static C# methods. The static constructor first tries three file names with the Windows loader.
 * If that fails, it writes every embedded manifest resource to a fresh temporary directory and
 * tries each file with LoadLibrary and then dlopen. The first attempt that binds every export
 * wins; if none does, the type fails to initialize. Each binding attempt fills the shared static
 * delegate fields that the public wrappers call. Wrappers that receive native output buffers copy
 * them into strings and release them through the library's FreeBuffer export, while GetAppState
 * and GetOID allocate and free their own unmanaged blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Elvotor
{
    /// <summary>
    /// Every member is static, so all callers share one loaded library and one table of delegates.
    /// The int-returning wrappers pass the native return code through unchanged, and the wrappers
    /// that read native output treat 0 as success.
    /// </summary>
    public static class ComValinaNet
    {
        #region API structures/enums/delegates
        /// <summary>
        /// Value 2 is the dlopen flag that resolves all undefined symbols at load time rather than
        /// on first call. A library with an unresolved dependency therefore fails inside dlopen,
        /// and LinuxLoadNativeLib reports false instead of failing later during a payment call.
        /// </summary>
        private const int RTLD_NOW = 2;

        /// <summary>
        /// Backed by uint because TOKEN_ENTRY uses the top bit 0x80000000, which does not fit in a
        /// signed int. NOT_CONNECTED is 0 and every other member is a distinct single bit. The enum
        /// has no Flags attribute, so a raw value with two bits set, such as 0x00000102, casts to
        /// an unnamed value; test it with masks rather than with equality.
        /// </summary>
        public enum eComValinaState:uint
        {
	        /// <summary>
	        /// No link with pump controler
	        /// </summary>
	        NOT_CONNECTED =			0x00000000,
	        /// <summary>
	        /// Pump controler is Idle
	        /// </summary>
	        IDLE         =			0x00000002,
	        /// <summary>
	        /// Pump is in Maintenance
	        /// </summary>
	        MAINTENANCE  =			0x00000004,
	        /// <summary>
	        /// Pump is out of order
	        /// </summary>
	        OUT_OF_ORDER =			0x00000008,
	        /// <summary>
	        /// Pump controler is waiting for pin code
	        /// </summary>
	        PIN_ENTRY     =			0x00000010,
	        /// <summary>
	        /// Pump is waiting for quantity or vol
	        /// </summary>
	        DATA_ENTRY    =			0x00000020,
	        /// <summary>
	        /// Pump is waiting to be removed
	        /// </summary>
	        REMOVE_CARD   =			0x00000040,
	        /// <summary>
	        /// Pump controler has removed the card
	        /// </summary>
	        CARD_REMOVED  =			0x00000080,
	        /// <summary>
	        /// Card is inserted in device
	        /// </summary>
	        CARD_INSERTED =			0x00000100,
	        /// <summary>
	        /// Pump controller configuration changed
	        /// </summary>
	        CONFIG_CHANGED =		0x00000200,
	        /// <summary>
	        /// Client has started Tanking
	        /// </summary>
	        START_TANKING =			0x00000400,
	        /// <summary>
	        /// Card refused (bad key, locked, expired date,etc.)
	        /// </summary>
	        TANKING_REFUSED =		0x00000800,
	        /// <summary>
	        /// Device is already processing another card
	        /// </summary>
	        TERMINAL_BUSY =			0x00001000,
	        /// <summary>
	        /// Card can not be recognized, try again
	        /// </summary>
	        BAD_READING =  	        0x00002000,  
	        /// <summary>
	        /// TRANSACTION_STARTED by com valina
	        /// </summary>
	        TRANSACTION_STARTED =	0x00004000,
	        /// <summary>
	        /// SLAVE CARD: for internal purpose used by FuelOS
	        /// </summary>
	        SLAVE_CARD =			0x00008000,
	        /// <summary>
	        /// Nozzle is Down, Waiting delivery
	        /// </summary>
	        PUMP_ENTRY =			0x00010000,
	        /// <summary>
	        /// Card reader is disconnected from pe_netv
	        /// </summary>
	        CARD_READER_IDLE =		0x00020000,
	        /// <summary>
	        /// Card reader is not running or disconnected
	        /// </summary>
	        CARD_READER_OUTOFORDER = 0x00040000,
	        /// <summary>
	        /// Waiting for products selection
	        /// </summary>
	        PRODUCT_ENTRY =			0x00080000,
	        /// <summary>
	        /// At least one Key pressed
	        /// </summary>
	        KEY_PRESSED =			0x00100000,
	        /// <summary>
	        /// TAGSmobile : Testing Card if Compatibility is managed
	        /// </summary>
	        INSERT_CARD =			0x00200000,
	        /// <summary>
	        /// Waiting client confirmation of ticket amount
	        /// </summary>
	        AMOUNT_CONFIRMATION =   0x00400000,

	        /// <summary>
	        /// CardReaderVegaNT
            /// </summary>
            CARD_SWIPED =           0x00800000,

	        /// <summary>
            /// CardReaderVegaNT
	        /// </summary>
            CARD_TAPPED =           0x01000000,

	        /// <summary>
	        /// Try again
	        /// </summary>
            TRY_AGAIN =             0x02000000,

	        /// <summary>
            /// FLASH_CODE
	        /// </summary>
            SEE_PHONE_FOR_INSTRUCTIONS= 0x04000000,

	        /// <summary>
	        /// CardReaderVegaNT
	        /// </summary>
            PRESENT_ONE_CARD_ONLY=  0x08000000,

	        /// <summary>
	        ///  CardReaderVegaNT
	        /// </summary>
            PRESENT_CARD=           0x10000000,

	        /// <summary>
	        /// CardReaderVegaNT
	        /// </summary>
            INSERT_OR_SWIPE_CARD=   0x20000000,

	        /// <summary>
	        /// CardReaderVegaNT
	        /// </summary>
            ERROR_OTHER_CARD=       0x40000000,

	        /// <summary>
	        /// Waiting token
	        /// </summary>
            TOKEN_ENTRY=            0x80000000
        }

        /// <summary>
        /// Type des journaux
        /// </summary>
        public enum eComValinaTypeTicket : int
        {
        	/// <summary>
            /// Ticket (client)
	        /// </summary>
            CUSTOMER_RECEIPT=			0x01, //COMVALINA_DLL_CUSTOMER_RECEIPT   

	        /// <summary>
	        /// Ticket (commerçant)
	        /// </summary>
            MERCHANT_RECEIPT =		    0x02, //COMVALINA_DLL_MERCHANT_RECEIPT  

	        /// <summary>
	        /// EMV clearing ticket
	        /// </summary>
            EMV_CLEARING_TICKET =       0x10, //COMVALINA_DLL_EMV_CLEARING_TICKET 

	        /// <summary>
	        /// EMV telepar ticket
	        /// </summary>
            EMV_TELEPAR_TICKET =        0x11, //COMVALINA_DLL_EMV_TELEPAR_TICKET 

	        /// <summary>
	        /// EMV download ticket
	        /// </summary>
            EMV_DOWNLOAD_TICKET =       0x12, //COMVALINA_DLL_EMV_DOWNLOAD_TICKET

	        /// <summary>
	        /// EMV characteristics ticket
	        /// </summary>
            EMV_CHARACTERISTICS_TICKET =0x13, //COMVALINA_DLL_EMV_CHARACTERISTICS_TICKET 

	        /// <summary>
	        /// Clearing Ticket for NFC
	        /// </summary>
            NFC_CLEARING_TICKET =	    0x20, //COMVALINA_DLL_NFC_CLEARING_TICKET

	        /// <summary>
	        /// Telepar Ticket for NFC
	        /// </summary>
            NFC_TELEPAR_TICKET =	    0x21, //COMVALINA_DLL_NFC_TELEPAR_TICKET
      
	        /// <summary>
	        /// NFC Download ticket
	        /// </summary>
            NFC_DOWNLOAD_TICKET = 	    0x22, //COMVALINA_DLL_NFC_DOWNLOAD_TICKET

	        /// <summary>
	        /// NFC Characteristics ticket
	        /// </summary>
            NFC_CHARACTERISTICS_TICKET= 0x23, //COMVALINA_DLL_NFC_CHARACTERISTICS_TICKET
      

	        /// <summary>
	        /// EMV clearing ticket from application 2 (Descriptor file)
	        /// </summary>
            EMV2_CLEARING_TICKET =      0x30, //COMVALINA_DLL_EMV2_CLEARING_TICKET 

	        /// <summary>
	        /// EMV telepar ticket from application 2 (Descriptor file)
	        /// </summary>
            EMV2_TELEPAR_TICKET =       0x31, //COMVALINA_DLL_EMV2_TELEPAR_TICKET 

	        /// <summary>
	        /// EMV download ticket from application 2 (Descriptor file)
	        /// </summary>
            COMVALINA_DLL_EMV2_DOWNLOAD_TICKET = 0x32,

	        /// <summary>
	        /// EMV characteristics ticket from application 2 (Descriptor file)
	        /// </summary>
            EMV2_CHARACTERISTICS_TICKET=0x33, //COMVALINA_DLL_EMV2_CHARACTERISTICS_TICKET 

	        /// <summary>
	        /// NFC Clearing ticket from application 2 (Descriptor file)
	        /// </summary>
            NFC2_CLEARING_TICKET =      0x40, //COMVALINA_DLL_NFC2_CLEARING_TICKET

	        /// <summary>
	        /// NFC Telepar ticket from application 2 (Descriptor file)
	        /// </summary>
            NFC2_TELEPAR_TICKET =       0x41, //COMVALINA_DLL_NFC2_TELEPAR_TICKET
       
	        /// <summary>
	        /// NFC Download ticket from application 2 (Descriptor file)
	        /// </summary>
            NFC2_DOWNLOAD_TICKET =      0x42, //COMVALINA_DLL_NFC2_DOWNLOAD_TICKET
      
	        /// <summary>
	        /// NFC Characteristics ticket from application 2 (Descriptor file)
	        /// </summary>
            NFC2_CHARACTERISTICS_TICKET=0x43, //COMVALINA_DLL_NFC2_CHARACTERISTICS_TICKET
        }
	        /// <summary>
	        /// These values 1 to 4 are sent as UInt32 to GetAppState and ForceAppCall to select
	        /// which terminal application the call targets.
	        /// </summary>
	        public enum eComValinaapplicationNumber:int
	        {
		        APPLICATION_EMV =		0x01,
		        APPLICATION_NFC =		0x02,
		        APPLICATION_EMV2 =	    0x03,
		        APPLICATION_NFC2 =	    0x04,
	        };

            /// <summary>
            /// Never marshalled as a whole: GetAppState fills it field by field from a raw native
            /// block, so the field order and packing here have no effect on interop. When the
            /// native call fails, all fields keep their defaults: zeros, and null for the strings.
            /// </summary>
            public struct sComValinaApplicationState
	        {
		        public ushort statusApp;
		        public ushort statusAsl;    // pour futur utilisation de CA
		        /// <summary>
		        /// Read from the single byte at offset 4. Byte 5 is skipped, and applicationState
		        /// comes from offset 6.
		        /// </summary>
		        public byte  readerStatus;
		        public ushort applicationState;
                /// <summary>
                /// Each date string is decoded from exactly 12 bytes, so any NUL padding written by
                /// the native side stays inside the string as '\0' characters.
                /// </summary>
                public string dateTelecol;
                public string dateTelepar;
                public string dateTelech;
            };

            /// <summary>
            /// SetLogLevel casts this to a byte before passing it on, so only the values 0 to 3
            /// defined here are sent.
            /// </summary>
            public enum eComValinaLogLevel : int
            {
                None = 0,
                Error = 1,
                Warning = 2,
                Notice = 3,
            }

            /// <summary>
            /// Passed as UInt32 to ForceAppCall together with an application number.
            /// </summary>
            public enum eComValinaCallType : int
            {
                CLEARING_CALL = 1,
                TELEPAR_CALL = 2,
            }

            /// <summary>
            /// These delegate types describe the native export signatures. They are bound at load
            /// time through GetDelegateForFunctionPointer. A string parameter is marshalled as a
            /// pointer to a native character buffer that lives only for the duration of the call.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void SetLogFileDelegate(string FilePath);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void SetLogLevelDelegate(byte LogLevel);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void SetWaitCardTimeoutDelegate(byte timeoutSec);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void SetProductDeliveryTimeoutDelegate(UInt16 timeoutSec);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void SetTransactionIdDelegate(string transactionId);

            /// <summary>
            /// Returns the raw state bits that GetCurrentState casts to eComValinaState without any
            /// check.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate UInt32 GetCurrentStateDelegate();

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int InitializeTcpServerDelegate(UInt16 portNumber);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int InitializeRs232Delegate(string device, UInt32 speed);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int InitializeRs232KISSDelegate(string device, UInt32 speed);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void CloseDelegate();

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate IntPtr GetVersionDelegate();

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int PaymentDelegate(UInt32 amount);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int AutorisationDelegate(UInt32 amount);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int RecordDelegate(UInt32 amount);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int CancelDelegate();

            /// <summary>
            /// The buffer returned through ticketPtr is read for exactly length bytes by GetTicket
            /// and then handed to FreeBufferDelegate.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int GetTicketDelegate(UInt32 ticketType, out IntPtr ticketPtr, out UInt32 length);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void FreeBufferDelegate(IntPtr bufferPtr);

            /// <summary>
            /// structPtr points to a block allocated by the caller; GetAppState sizes it at 45
            /// bytes and frees it afterwards.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int GetAppStateDelegate(UInt32 appNumber, IntPtr structPtr);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int ForceAppCallDelegate(UInt32 appNumber, UInt32 callType);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DisplayMenuDelegate(UInt32 timeoutMs);

            /// <summary>
            /// Same export as SendCommandDelegate2, bound with a string parameter so that non-empty
            /// text is marshalled automatically.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int SendCommandDelegate(UInt16 cmdNumber, string emitBuf, UInt32 emitBufLength, out IntPtr recvBuf, out UInt32 recvBufLength, UInt32 timeoutMs);

            /// <summary>
            /// Same export as SendCommandDelegate, bound with a raw pointer parameter so that
            /// SendCommand can pass IntPtr.Zero with length 0 when there is nothing to send.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int SendCommandDelegate2(UInt16 cmdNumber, IntPtr emitBufPtr, UInt32 emitBufLength, out IntPtr recvBuf, out UInt32 recvBufLength, UInt32 timeoutMs);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int SetOIDIntDelegate(string OID, UInt32 instance, UInt32 value);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int SetOIDDelegate(string OID, UInt32 instance, string value, UInt32 valueLength);

            /// <summary>
            /// valueBufLength goes in as the buffer capacity and comes back as the number of bytes
            /// GetOID then reads from valueBuf.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int GetOIDDelegate(string OID, UInt32 instance, IntPtr valueBuf, ref UInt32 valueBufLength, out UInt32 oidType);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int GetOIDIntDelegate(string OID, UInt32 instance, out UInt32 value);

            #endregion

            #region DLL STUFF

        /// <summary>
        /// The kernel32 imports work only on Windows. Elsewhere the first call throws when the
        /// runtime cannot find the library, and WindowsLoadNativeLib's catch turns that into false.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr LoadLibrary(string filename);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procname);
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", CallingConvention = CallingConvention.StdCall)]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// The libdl imports serve the dlopen path, which the constructor uses only for files
        /// extracted from resources. On Windows their first call throws, and LinuxLoadNativeLib
        /// returns false.
        /// </summary>
        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        static extern IntPtr dlopen(string filename, Int32 flags);

        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        static extern IntPtr dlsym(IntPtr handle, String symbol);

        [DllImport("libdl.so.2", EntryPoint = "dlclose")]
        static extern Int32 dlclose(IntPtr handle);

        #endregion

        #region Static constructor
        static bool m_libLoaded = false;
        /// <summary>
        /// Every load attempt overwrites this handle, including attempts that later fail on a
        /// missing export.
        /// </summary>
        static IntPtr m_libHandle = IntPtr.Zero;

        static int m_InstanceCount = 0;

        /// <summary>
        /// Shared binding table used by all public wrappers. A load attempt returns true only after
        /// assigning all 26 of these fields, so once the static constructor returns, every field is
        /// non-null.
        /// </summary>
        static SetLogFileDelegate m_SetLogFile = null;
        static SetLogLevelDelegate m_SetLogLevel = null;
        static SetWaitCardTimeoutDelegate m_SetWaitCardTimeout = null;
        static SetProductDeliveryTimeoutDelegate m_SetProductDeliveryTimeout = null;
        static SetTransactionIdDelegate m_SetTransactionId = null;
        static GetCurrentStateDelegate m_GetCurrentState = null;
        static InitializeTcpServerDelegate m_InitializeTcpServer = null;
        static InitializeRs232Delegate m_InitializeRs232 = null;
        static InitializeRs232KISSDelegate m_InitializeRs232KISS = null;
        static CloseDelegate m_Close = null;
        static GetVersionDelegate m_GetVersion = null;
        static PaymentDelegate m_Payment = null;
        static AutorisationDelegate m_Autorisation = null;
        static RecordDelegate m_Record = null;
        static CancelDelegate m_Cancel = null;
        static GetTicketDelegate m_GetTicket = null;
        static FreeBufferDelegate m_FreeBuffer = null;
        static GetAppStateDelegate m_GetAppState = null;
        static ForceAppCallDelegate m_ForceAppCall = null;
        static DisplayMenuDelegate m_DisplayMenu = null;
        static SendCommandDelegate m_SendCommand = null;
        static SendCommandDelegate2 m_SendCommand2 = null;
        static SetOIDIntDelegate m_SetOIDInt = null;
        static SetOIDDelegate m_SetOID = null;
        static GetOIDDelegate m_GetOID = null;
        static GetOIDIntDelegate m_GetOIDInt = null;

        /// <summary>
        /// Runs once, before the first access to any member. If it throws, that access and every
        /// later one throws TypeInitializationException wrapping the exception, so no wrapper can
        /// run against unbound delegates.
        /// </summary>
        static ComValinaNet()
        {
            bool libLoaded = false;
            /* Native Library may not be available on disk, extract it from assembly and load it*/
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Names are collected up front. Every resource is treated as a candidate library
            // whatever its content, and the candidates are tried in the order this call returns
            // them.
            string[] manifestNames = assembly.GetManifestResourceNames();
            // Used only to build the temporary directory name below.
            System.Reflection.AssemblyName assemblyName = assembly.GetName();

            /* Try to load library by its plain name, then by its architecture specific names */
            libLoaded = WindowsLoadNativeLib("comValina.dll");
            // Bare file names are resolved through LoadLibrary's search path. All three attempts
            // use only the Windows loader, so on Linux they fail through the caught exception and
            // control moves on to extraction.
            if (!libLoaded)
                libLoaded = WindowsLoadNativeLib("comValina-x86.dll");
            if (!libLoaded)
                libLoaded = WindowsLoadNativeLib("comValina-x64.dll");
            // A successful plain-name load skips extraction entirely, so no temporary directory is
            // created in that case.
            if (libLoaded)
                return; /* All good */

            /* Dynamic loading that failed, extract from Assembly to a new tmp dir that only this user can write */
            string libDirName = string.Format("{0}.{1}.{2}", assemblyName.Name, assemblyName.ProcessorArchitecture, assemblyName.Version);
            // CreateTempSubdirectory appends random characters after the prefix
            // "<name>.<architecture>.<version>.", so each run gets a new, distinct directory
            // rather than reusing an earlier one.
            string tempAssemblyPath = System.IO.Directory.CreateTempSubdirectory(libDirName + ".").FullName;

            byte[] libFileBytes;

            foreach (string libName in manifestNames)
            {
                // A fresh stream is opened for each resource name. The finally block disposes it
                // even when writing or loading throws, and such an exception then leaves the
                // constructor.
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(libName);
                try
                {
                    // The array is sized to the full stream length, and the resource is copied
                    // with a single Read call.
                    libFileBytes = new byte[stream.Length];
            
                    stream.Read(libFileBytes, 0, (int)stream.Length);
                
                    // The file is written inside the temporary directory under the resource's own
                    // name.
                    string libNameDll = System.IO.Path.Combine(tempAssemblyPath, libName);
                    System.IO.File.WriteAllBytes(libNameDll, libFileBytes);

                    // The Windows loader is tried first. On Linux it fails at once through the
                    // caught exception, and the same file is then passed to dlopen.
                    libLoaded = WindowsLoadNativeLib(libNameDll);
                    if (!libLoaded)
                        libLoaded = LinuxLoadNativeLib(libNameDll);

                    // The first resource that binds every export ends the loop; the remaining
                    // resources are never written to disk.
                    if (libLoaded) /*All good*/
                        return;
                }
                finally
                {
                    if (stream != null)
                        stream.Dispose();
                }
            }
            // Reached when no resource binds, including when the assembly has no manifest
            // resources at all.
            throw new Exception("Failed to load native library");
        }

        /// <summary>
        /// Returns true only when LoadLibrary yields a handle and every GetProcAddress lookup gives
        /// a pointer that GetDelegateForFunctionPointer accepts. A missing export yields a zero
        /// pointer, that call then throws, and the catch turns the throw into false. Delegates
        /// assigned before the failing lookup keep their new values until a later successful
        /// attempt overwrites all of them.
        /// </summary>
        static bool WindowsLoadNativeLib(string libName)
        {
            try
            {
                // The handle is stored before it is checked, so a failed attempt leaves zero or
                // this attempt's handle in m_libHandle.
                m_libHandle = LoadLibrary(libName);
                if (m_libHandle == IntPtr.Zero)
                    throw new Exception("Failed to load library " + libName);

                m_SetLogFile = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetLogFile"), typeof(SetLogFileDelegate)) as SetLogFileDelegate;
                m_SetLogLevel = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetLogLevel"), typeof(SetLogLevelDelegate)) as SetLogLevelDelegate;
                m_SetWaitCardTimeout = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetWaitCardTimeout"), typeof(SetWaitCardTimeoutDelegate)) as SetWaitCardTimeoutDelegate;
                m_SetProductDeliveryTimeout = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetProductDeliveryTimeout"), typeof(SetProductDeliveryTimeoutDelegate)) as SetProductDeliveryTimeoutDelegate;
                m_SetTransactionId = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetTransactionId"), typeof(SetTransactionIdDelegate)) as SetTransactionIdDelegate;
                m_GetCurrentState = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_GetCurrentState"), typeof(GetCurrentStateDelegate)) as GetCurrentStateDelegate;
                m_InitializeTcpServer = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_InitializeTcpServer"), typeof(InitializeTcpServerDelegate)) as InitializeTcpServerDelegate;
                m_InitializeRs232 = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_InitializeRs232"), typeof(InitializeRs232Delegate)) as InitializeRs232Delegate;
                m_InitializeRs232KISS = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_InitializeRs232KISS"), typeof(InitializeRs232KISSDelegate)) as InitializeRs232KISSDelegate;
                m_Close = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_Close"), typeof(CloseDelegate)) as CloseDelegate;
                m_GetVersion = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_GetVersion"), typeof(GetVersionDelegate)) as GetVersionDelegate;
                m_Payment = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_Payment"), typeof(PaymentDelegate)) as PaymentDelegate;
                m_Autorisation = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_Autorisation"), typeof(AutorisationDelegate)) as AutorisationDelegate;
                m_Record = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_Record"), typeof(RecordDelegate)) as RecordDelegate;
                m_Cancel = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_Cancel"), typeof(CancelDelegate)) as CancelDelegate;
                m_GetTicket = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_GetTicket"), typeof(GetTicketDelegate)) as GetTicketDelegate;
                m_FreeBuffer = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_FreeBuffer"), typeof(FreeBufferDelegate)) as FreeBufferDelegate;
                m_GetAppState = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_GetAppState"), typeof(GetAppStateDelegate)) as GetAppStateDelegate;
                m_ForceAppCall = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_ForceAppCall"), typeof(ForceAppCallDelegate)) as ForceAppCallDelegate;
                m_DisplayMenu = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_DisplayMenu"), typeof(DisplayMenuDelegate)) as DisplayMenuDelegate;
                
                // The SendCommand address is looked up once and bound to both delegate types,
                // giving a string form and a raw-pointer form of the same native function.
                IntPtr comValinaSendCommandPtr = GetProcAddress(m_libHandle, "ComValina_DLL_SendCommand");
                m_SendCommand = Marshal.GetDelegateForFunctionPointer(comValinaSendCommandPtr, typeof(SendCommandDelegate)) as SendCommandDelegate;
                m_SendCommand2 = Marshal.GetDelegateForFunctionPointer(comValinaSendCommandPtr, typeof(SendCommandDelegate2)) as SendCommandDelegate2;
                m_SetOIDInt = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetOIDInt"), typeof(SetOIDIntDelegate)) as SetOIDIntDelegate;
                m_SetOID = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_SetOID"), typeof(SetOIDDelegate)) as SetOIDDelegate;
                m_GetOID = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_GetOID"), typeof(GetOIDDelegate)) as GetOIDDelegate;
                m_GetOIDInt = Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_libHandle, "ComValina_DLL_GetOIDInt"), typeof(GetOIDIntDelegate)) as GetOIDIntDelegate;

                // Reached only after all 26 delegate fields have been assigned from this handle.
                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        /// <summary>
        /// Mirrors WindowsLoadNativeLib using dlopen and dlsym. It is called only with paths of
        /// files extracted by the static constructor, and it reports failure the same way, by
        /// catching the exception and returning false.
        /// </summary>
        static bool LinuxLoadNativeLib(string libName)
        {
            try
            {
                m_libHandle = dlopen(libName, RTLD_NOW);
                if (m_libHandle == IntPtr.Zero)
                    throw new Exception("Failed to load library " + libName);

                m_SetLogFile = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetLogFile"), typeof(SetLogFileDelegate)) as SetLogFileDelegate;
                m_SetLogLevel = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetLogLevel"), typeof(SetLogLevelDelegate)) as SetLogLevelDelegate;
                m_SetWaitCardTimeout = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetWaitCardTimeout"), typeof(SetWaitCardTimeoutDelegate)) as SetWaitCardTimeoutDelegate;
                m_SetProductDeliveryTimeout = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetProductDeliveryTimeout"), typeof(SetProductDeliveryTimeoutDelegate)) as SetProductDeliveryTimeoutDelegate;
                m_SetTransactionId = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetTransactionId"), typeof(SetTransactionIdDelegate)) as SetTransactionIdDelegate;
                m_GetCurrentState = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_GetCurrentState"), typeof(GetCurrentStateDelegate)) as GetCurrentStateDelegate;
                m_InitializeTcpServer = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_InitializeTcpServer"), typeof(InitializeTcpServerDelegate)) as InitializeTcpServerDelegate;
                m_InitializeRs232 = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_InitializeRs232"), typeof(InitializeRs232Delegate)) as InitializeRs232Delegate;
                m_InitializeRs232KISS = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_InitializeRs232KISS"), typeof(InitializeRs232KISSDelegate)) as InitializeRs232KISSDelegate;
                m_Close = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_Close"), typeof(CloseDelegate)) as CloseDelegate;
                m_GetVersion = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_GetVersion"), typeof(GetVersionDelegate)) as GetVersionDelegate;
                m_Payment = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_Payment"), typeof(PaymentDelegate)) as PaymentDelegate;
                m_Autorisation = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_Autorisation"), typeof(AutorisationDelegate)) as AutorisationDelegate;
                m_Record = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_Record"), typeof(RecordDelegate)) as RecordDelegate;
                m_Cancel = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_Cancel"), typeof(CancelDelegate)) as CancelDelegate;
                m_GetTicket = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_GetTicket"), typeof(GetTicketDelegate)) as GetTicketDelegate;
                m_FreeBuffer = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_FreeBuffer"), typeof(FreeBufferDelegate)) as FreeBufferDelegate;
                m_GetAppState = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_GetAppState"), typeof(GetAppStateDelegate)) as GetAppStateDelegate;
                m_ForceAppCall = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_ForceAppCall"), typeof(ForceAppCallDelegate)) as ForceAppCallDelegate;
                m_DisplayMenu = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_DisplayMenu"), typeof(DisplayMenuDelegate)) as DisplayMenuDelegate;

                // As on Windows, one symbol lookup feeds both SendCommand delegate types.
                IntPtr comValinaSendCommandPtr = dlsym(m_libHandle, "ComValina_DLL_SendCommand");
                m_SendCommand = Marshal.GetDelegateForFunctionPointer(comValinaSendCommandPtr, typeof(SendCommandDelegate)) as SendCommandDelegate;
                m_SendCommand2 = Marshal.GetDelegateForFunctionPointer(comValinaSendCommandPtr, typeof(SendCommandDelegate2)) as SendCommandDelegate2;
                m_SetOIDInt = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetOIDInt"), typeof(SetOIDIntDelegate)) as SetOIDIntDelegate;
                m_SetOID = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_SetOID"), typeof(SetOIDDelegate)) as SetOIDDelegate;
                m_GetOID = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_GetOID"), typeof(GetOIDDelegate)) as GetOIDDelegate;
                m_GetOIDInt = Marshal.GetDelegateForFunctionPointer(dlsym(m_libHandle, "ComValina_DLL_GetOIDInt"), typeof(GetOIDIntDelegate)) as GetOIDIntDelegate;
                
                return true;
            }
            catch (Exception )
            {
            }
            return false;
        }

        #endregion

        #region API functions
        /// <summary>
        /// The path string is passed unchanged to the native export.
        /// </summary>
        public static void SetLogFile(string FilePath)
        {
            m_SetLogFile(FilePath);
        }

        /// <summary>
        /// The enum value is narrowed to a byte; the defined levels 0 to 3 fit without loss.
        /// </summary>
        public static void SetLogLevel(eComValinaLogLevel logLevel)
        {
            m_SetLogLevel((byte)logLevel);
        }

        /// <summary>
        /// The byte parameter limits the timeout to 0 to 255 seconds.
        /// </summary>
        public static void SetWaitCardTimeout(byte timeoutSec)
        {
            m_SetWaitCardTimeout(timeoutSec);
        }

        /// <summary>
        /// The UInt16 parameter allows a timeout of 0 to 65535 seconds.
        /// </summary>
        public static void SetProductDeliveryTimeout(UInt16 timeoutSec)
        {
            m_SetProductDeliveryTimeout(timeoutSec);
        }

        /// <summary>
        /// The raw uint is cast without validation, so combined or undefined bit patterns come
        /// through as unnamed enum values.
        /// </summary>
        public static eComValinaState GetCurrentState()
        {
            return (eComValinaState)m_GetCurrentState();
        }

        /// <summary>
        /// The port number and the native return code pass through unchanged.
        /// </summary>
        public static int InitializeTcpServer(UInt16 portNumber)
        {
            return m_InitializeTcpServer(portNumber);
        }

        [Obsolete("InitializeRs232 is deprecated, please use InitializeRS232KISS instead. Please note that the terminal configuration must be set accordingly")]
        public static int InitializeRs232(string device, UInt32 speed)
        {
            return m_InitializeRs232(device, speed);
        }

        /// <summary>
        /// Takes the same device and speed arguments as InitializeRs232 but calls the separate
        /// InitializeRs232KISS export.
        /// </summary>
        public static int InitializeRs232KISS(string device, UInt32 speed)
        {
            return m_InitializeRs232KISS(device, speed);
        }

        /// <summary>
        /// The delegates stay bound after this call, and the StaticDestructor finalizer calls the
        /// same export again when it runs.
        /// </summary>
        public static void Close()
        {
            m_Close();
        }

        /// <summary>
        /// Reads a NUL-terminated ANSI string at the returned pointer; a zero pointer gives null.
        /// This pointer is not handed to FreeBuffer.
        /// </summary>
        public static string GetVersion()
        {
            return Marshal.PtrToStringAnsi(m_GetVersion());
        }

        /// <summary>
        /// This overload makes no SetTransactionId call before the payment.
        /// </summary>
        public static int Payment(UInt32 amount)
        {
            return m_Payment(amount);
        }

        /// <summary>
        /// Makes two native calls in order: the id first, then the payment. If the first call
        /// throws, the payment is not started.
        /// </summary>
        public static int Payment(UInt32 amount, string transactionId)
        {
            m_SetTransactionId(transactionId);
            return m_Payment(amount);
        }

        public static int Autorisation(UInt32 amount)
        {
            return m_Autorisation(amount);
        }

        /// <summary>
        /// Follows the same two-step pattern as the Payment overload that takes a transaction id.
        /// </summary>
        public static int Autorisation(UInt32 amount, string transactionId)
        {
            m_SetTransactionId(transactionId);
            return m_Autorisation(amount);
        }

        /// <summary>
        /// Record has no transaction-id overload here; the amount and the return code pass through
        /// unchanged.
        /// </summary>
        public static int Record(UInt32 amount)
        {
            return m_Record(amount);
        }

        public static int Cancel()
        {
            return m_Cancel();
        }

        /// <summary>
        /// Ticket codes follow a pattern: the high nibble selects the application (0x1 EMV, 0x2
        /// NFC, 0x3 EMV2, 0x4 NFC2) and the low nibble selects the kind (0 clearing, 1 telepar, 2
        /// download, 3 characteristics). For example, 0x42 is the NFC2 download ticket. Customer
        /// and merchant receipts are 0x01 and 0x02. On a non-zero result, or on length 0, ticket
        /// stays "" and FreeBuffer is not called.
        /// </summary>
        public static int GetTicket(eComValinaTypeTicket ticketType, out string ticket)
        {
            ticket = "";
            int res;
            IntPtr ticketPtr;
            UInt32 length;

            res = m_GetTicket((UInt32)ticketType, out ticketPtr, out length);
            if (res == 0)
            {
                if (length > 0)
                {
                    // Exactly length bytes are copied into a managed string. The copy must happen
                    // before FreeBuffer releases the native memory it reads from.
                    ticket = Marshal.PtrToStringAnsi(ticketPtr, (int)length);
                    m_FreeBuffer(ticketPtr);
                }
            }
            return res;
        }

        /// <summary>
        /// appState is created before the native call, so on failure the caller receives a struct
        /// with zero statuses and null date strings.
        /// </summary>
        public static int GetAppState(eComValinaapplicationNumber appNumber, out sComValinaApplicationState appState)
        {
            IntPtr structPtr;
            int res;
            byte[] cTelecol = new byte[12];
            byte[] cTelepar = new byte[12];
            byte[] cTelech = new byte[12];
            appState = new sComValinaApplicationState();
            // The native call writes into this 45-byte block. The reads below take the status
            // fields from offsets 0 to 7 and three 12-byte date fields from 8, 20 and 32, so the
            // last field ends at byte 44. If the native structure grows, this size and the offsets
            // must change together.
            structPtr = Marshal.AllocHGlobal(45);
            res = m_GetAppState((UInt32)appNumber, structPtr);

            if (res == 0)
            {
                // The statuses are read as signed Int16 and reinterpreted as UInt16, so a raw
                // 0xFFFF becomes 65535 rather than -1.
                appState.statusApp = (UInt16)Marshal.ReadInt16(structPtr, 0);
                appState.statusAsl = (UInt16)Marshal.ReadInt16(structPtr, 2);
                appState.readerStatus = Marshal.ReadByte(structPtr, 4);
                appState.applicationState = (UInt16)Marshal.ReadInt16(structPtr, 6);
                // A single loop over i = 0 to 11 copies all three 12-byte date fields, at offsets
                // 8 + i, 20 + i and 32 + i.
                for (int i = 0; i < 12; i++)
                {
                    cTelecol[i] = Marshal.ReadByte(structPtr, 8 + i);
                    cTelepar[i] = Marshal.ReadByte(structPtr, 20 + i);
                    cTelech[i] = Marshal.ReadByte(structPtr, 32 + i);
                }
                // Encoding.ASCII maps any byte above 0x7F to '?', and NUL bytes are kept as
                // characters.
                appState.dateTelepar = ASCIIEncoding.ASCII.GetString(cTelepar);
                appState.dateTelecol = ASCIIEncoding.ASCII.GetString(cTelecol);
                appState.dateTelech = ASCIIEncoding.ASCII.GetString(cTelech);
            }
            // The unmanaged block is freed after both a successful and a failed native call.
            Marshal.FreeHGlobal(structPtr);
            return res;
        }

        /// <summary>
        /// Both enum values are widened to UInt32 for the native call.
        /// </summary>
        public static int ForceAppCall(eComValinaapplicationNumber appNumber, eComValinaCallType callType)
        {
            return m_ForceAppCall((UInt32)appNumber, (UInt32)callType);
        }

        /// <summary>
        /// The timeout is in milliseconds and, like the return code, passes through unchanged.
        /// </summary>
        public static int DisplayMenu(UInt32 timeoutMs)
        {
            return m_DisplayMenu(timeoutMs);
        }

        /// <summary>
        /// A null or empty emitBuf goes through the raw-pointer delegate with IntPtr.Zero and
        /// length 0; any other text goes through the string delegate. recvBuf stays null unless the
        /// result is 0 and the native side reports a non-zero length; in that case exactly that
        /// many bytes are copied and then released with FreeBuffer.
        /// </summary>
        public static int SendCommand(UInt16 cmdNumber, string emitBuf, out string recvBuf, UInt32 timeoutMs)
        {
            recvBuf = null;
            int res;
            IntPtr outPtr;
            UInt32 length;
            if (string.IsNullOrEmpty(emitBuf))
            {
                res = m_SendCommand2(cmdNumber, IntPtr.Zero, 0, out outPtr, out length, timeoutMs);
            }
            else
            {
                // The length sent is emitBuf's character count; for example, "ABC" is sent with
                // length 3.
                res = m_SendCommand(cmdNumber, emitBuf, (uint)emitBuf.Length, out outPtr, out length, timeoutMs);
            }
            
            if (res == 0)
            {
                if (length > 0)
                {
                    recvBuf = Marshal.PtrToStringAnsi(outPtr, (int)length);
                    m_FreeBuffer(outPtr);
                }
            }

            return res;
        }

        /// <summary>
        /// This integer overload is bound to the separate SetOIDInt export.
        /// </summary>
        public static int SetOID(string OID, UInt32 instance, UInt32 value)
        {
            return m_SetOIDInt(OID, instance, value);
        }

        /// <summary>
        /// The length sent is value.Length, so a null value throws NullReferenceException before
        /// any native call is made.
        /// </summary>
        public static int SetOID(string OID, UInt32 instance, string value)
        {
            return m_SetOID(OID, instance, value, (UInt32)value.Length);
        }

        /// <summary>
        /// A fixed 128-byte buffer is allocated, and its capacity goes in through valueBufLength.
        /// The native call overwrites that count, and that many bytes are read; if it reports 5, a
        /// 5-character string is returned. On a non-zero result, or a reported length of 0, value
        /// stays null. The buffer is freed after the call.
        /// </summary>
        public static int GetOID(string OID, UInt32 instance, out string value, out UInt32 oidType)
        {
            IntPtr valueBuf;
            UInt32 valueBufLength = 128;
            oidType = 0;
            value = null;

            valueBuf = Marshal.AllocHGlobal((int)valueBufLength);
            if (valueBuf == IntPtr.Zero)
                return -1;
            int res = m_GetOID(OID, instance, valueBuf, ref valueBufLength, out oidType);
            if (res == 0 && valueBufLength > 0)
                value = Marshal.PtrToStringAnsi(valueBuf, (int)valueBufLength);

            Marshal.FreeHGlobal(valueBuf);
            return res;
        }

        /// <summary>
        /// The integer form needs no buffer: the value comes back directly through the out
        /// parameter.
        /// </summary>
        public static int GetOID(string OID, UInt32 instance, out UInt32 value)
        {
            return m_GetOIDInt(OID, instance, out value);
        }


        #endregion

        /// <summary>
        /// Static field initializers run before the static constructor body, so this helper exists
        /// even when library loading later throws.
        /// </summary>
        static readonly StaticDestructor sd = new StaticDestructor();

        /// <summary>
        /// A static class cannot declare a finalizer, so this nested instance class carries one. It
        /// is kept reachable through the static field above.
        /// </summary>
        class StaticDestructor
        {
            ~StaticDestructor()
            {
                // The catch swallows every exception, including a NullReferenceException when
                // m_Close was never bound and any exception from the native Close. An exception
                // escaping a finalizer would otherwise end the process.
                try
                {
                    m_Close();
                }
                catch
                {
                }
            }
        }
    }
}
