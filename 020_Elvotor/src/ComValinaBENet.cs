/*
 * Wraps a native payment-terminal library behind static methods by loading it at run time and
 * binding each of its exports to a delegate. The static constructor first asks the OS loader for
 * the library by three fixed names. If none loads, it writes each embedded resource into a fresh
 * temporary folder and tries it with the Windows loader, then with dlopen. Either loader fills the
 * shared static delegate fields and the handle, and the public methods forward to those delegates.
 * GetTicket and SendCommand copy returned native buffers into strings before handing them back to
 * the library's free function, and a private object's finalizer calls the native close routine.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;

namespace Elvotor
{
    /// <summary>
    /// Every public method relies on the static constructor having succeeded; if it threw, any
    /// later use of the class raises TypeInitializationException.
    /// </summary>
    public static class ComValinaBENet
    {
        /// <summary>
        /// Static classes cannot have a destructor, so the finalizer of the single instance held in
        /// sd stands in for one, calling the native close routine when the runtime finalizes that
        /// object.
        /// </summary>
        private class StaticDestructor
        {
            ~StaticDestructor()
            {
                // Field initializers run before the static constructor body, so sd exists even
                // when loading later fails and m_Close is still null; the empty catch keeps that
                // NullReferenceException, or any native failure, from escaping the finalizer,
                // which would end the process.
                try
                {
                    m_Close();
                }
                catch
                {
                }
            }
        }

        // Import functions differently depending on the OS
        // Windows
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr LoadLibrary(string filename);
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procname);
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern Boolean FreeLibrary(IntPtr hModule);
        // Linux
        [DllImport("libdl.so.2", EntryPoint="dlopen")]
        private static extern IntPtr dlopen(string filename, int flags);
        /// <summary>
        /// These libdl imports are reached only through LinuxLoadNativeLib, which the static
        /// constructor calls only after the Windows loader failed on the same file.
        /// </summary>
        [DllImport("libdl.so.2", EntryPoint="dlsym")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);
        [DllImport("libdl.so.2", EntryPoint="dlclose")]
        private static extern int dlclose(IntPtr handle);
        /// <summary>
        /// RTLD_NOW makes dlopen resolve every undefined symbol of the library at load time, so
        /// unresolved dependencies fail inside dlopen rather than at the first call.
        /// </summary>
        private const int RTLD_NOW = 2;

        // DLL state
        static bool m_libLoaded = false;
        /// <summary>
        /// Holds the handle from the last load attempt, successful or not; each loader overwrites
        /// it.
        /// </summary>
        static IntPtr m_libHandle = IntPtr.Zero;
        static int m_InstanceCount = 0;

        // DLL API
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetLogFileDelegate(string FilePath);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetLogLevelDelegate(byte LogLevel);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetWaitCardTimeoutDelegate(byte timeoutSec);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void SetProductDeliveryTimeoutDelegate(ushort timeoutSec);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate UInt32 GetCurrentStateDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 InitializeTcpServerDelegate(UInt16 portNumber);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 InitializeRs232KISSDelegate(string device, UInt32 speed);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void CloseDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate IntPtr GetVersionDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 PaymentDelegate(UInt32 amount, UInt32 actionIdentifier);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 AutorisationDelegate(UInt32 amount, UInt32 actionIdentifier);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 RecordDelegate(UInt32 amount);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 CancelDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 GetTicketDelegate(UInt32 ticketType, out IntPtr ticketPtr, out UInt32 length);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void FreeBufferDelegate(IntPtr bufferPtr);

        /// <summary>
        /// SendCommandDelegate and SendCommandDelegate2 describe the same native export; this one
        /// marshals emitBuf as a string, the other takes a raw pointer so a null pointer can be
        /// passed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 SendCommandDelegate( UInt16 cmdNumber, string emitBuf, UInt32 emitBufLength, out IntPtr recvBuf, out UInt32 recvBufLength, UInt32 timeoutMs );

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate Int32 SendCommandDelegate2( UInt16 cmdNumber, IntPtr emitBufPtr, UInt32 emitBufLength, out IntPtr recvBuf, out UInt32 recvBufLength, UInt32 timeoutMs );

        /// <summary>
        /// Each field is null until a loader binds it; once the static constructor returns
        /// normally, all of them were set by the same successful loader call.
        /// </summary>
        static SetLogFileDelegate m_SetLogFile = null;
        static SetLogLevelDelegate m_SetLogLevel = null;
        static SetWaitCardTimeoutDelegate m_SetWaitCardTimeout = null;
        static SetProductDeliveryTimeoutDelegate m_SetProductDeliveryTimeout = null;
        static GetCurrentStateDelegate m_GetCurrentState = null;
        static InitializeTcpServerDelegate m_InitializeTcpServer = null;
        static InitializeRs232KISSDelegate m_InitializeRs232KISS = null;
        static CloseDelegate m_Close = null;
        static GetVersionDelegate m_GetVersion = null;
        static PaymentDelegate m_Payment = null;
        static AutorisationDelegate m_Autorisation = null;
        static RecordDelegate m_Record = null;
        static CancelDelegate m_Cancel = null;
        static GetTicketDelegate m_GetTicket = null;
        static FreeBufferDelegate m_FreeBuffer = null;
        static SendCommandDelegate m_SendCommand = null;
        static SendCommandDelegate2 m_SendCommand2 = null;
        static readonly StaticDestructor sd = new StaticDestructor();

        // Public API
        public enum eComValinaBELogLevel
        {
            None = 0,
            Error = 1,
            Warning = 2,
            Notice = 3
        };

        /// <summary>
        /// The values are single bits except NOT_CONNECTED and TERMINAL_READER_IDLE, so a state
        /// returned by GetCurrentState may combine several flags; TERMINAL_READER_IDLE is 0x20000 |
        /// 0x02 = 0x20002, that is CARD_READER_IDLE together with IDLE. The uint base is what lets
        /// TOKEN_ENTRY use the top bit 0x80000000.
        /// </summary>
        public enum eComValinaBEState : uint
        {
            NOT_CONNECTED =         0x00,
            IDLE =                  0x02,
            MAINTENANCE =           0x04,
            OUT_OF_ORDER =          0x08,
            PIN_ENTRY =             0x10,
            DATA_ENTRY =            0x20,
            REMOVE_CARD =           0x40,
            CARD_REMOVED =          0x80,
            CARD_INSERTED =         0x100,
            CONFIG_CHANGED =        0x200,
            START_TANKING =         0x400,
            TANKING_REFUSED =       0x800,
            TERMINAL_BUSY =         0x1000,
            BAD_READING =           0x2000,
            TRANSACTION_STARTED =   0x4000,
            SLAVE_CARD =            0x8000,
            PUMP_ENTRY =            0x10000,
            CARD_READER_IDLE =      0x20000,
            CARD_READER_OUTOFORDER =0x40000,
            PRODUCT_ENTRY =         0x80000,
            KEY_PRESSED =           0x100000,
            INSERT_CARD =           0x200000,
            AMOUNT_CONFIRMATION =   0x400000,
            CARD_SWIPED =           0x800000,
            CARD_TAPPED =           0x1000000,
            TRY_AGAIN =             0x2000000,
            SEE_PHONE_FOR_INSTRUCTIONS = 0x4000000,
            PRESENT_ONE_CARD_ONLY = 0x8000000,
            PRESENT_CARD =          0x10000000,
            INSERT_OR_SWIPE_CARD =  0x20000000,
            ERROR_OTHER_CARD =      0x40000000,
            TOKEN_ENTRY =           0x80000000,
            TERMINAL_READER_IDLE =  CARD_READER_IDLE | 0x02,
        }

        public enum eComValinaBETypeTicket
        {
            CUSTOMER_RECEIPT = 1
        };


        /// <summary>
        /// Runs once before the class is first used, and any successful step returns at once. The
        /// throw at the end is reached only when no fixed name and no resource could be loaded with
        /// all exports bound, and it leaves the type unusable for the rest of the process.
        /// </summary>
        static ComValinaBENet()
        {
            bool libLoaded = false;
            byte[] arrBytes;

            // Get native library from embedded resources
            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            // Resource names are reused unchanged as file names inside the temp folder.
            string[] libNames = thisExe.GetManifestResourceNames();
            AssemblyName aName = thisExe.GetName();
            
            // 0) Called using the official API
            libLoaded = WindowsLoadNativeLib("comValinaBE.dll");
            // These bare names go through LoadLibrary's normal search order. On Linux the kernel32
            // import itself throws, which WindowsLoadNativeLib catches, so each of the three
            // attempts just returns false.
            if ( !libLoaded )
            {
                libLoaded = WindowsLoadNativeLib("comValinaBE-x86.dll");
            }
            if ( !libLoaded )
            {
                libLoaded = WindowsLoadNativeLib("comValinaBE-x64.dll");
            }
            if ( libLoaded )
                return;

            // 1) Extract native library from embedded resources
            string resFolderName = string.Format("{0}.{1}.{2}", aName.Name, aName.ProcessorArchitecture, aName.Version);
            // Each load extracts to a new folder that only this user can write, named
            // "<assembly name>.<processor architecture>.<assembly version>." and a random suffix,
            // so no other user can plant or swap the library that is loaded.
            string tmpFolderPath = Directory.CreateTempSubdirectory(resFolderName + ".").FullName;

            // Every manifest resource is written out and tried in turn, in the order
            // GetManifestResourceNames returns them. A resource that is not a loadable library
            // fails both loaders and the loop moves on to the next one.
            foreach (var grabResFilename in libNames)
            {
                Stream fsSrc = Assembly.GetExecutingAssembly().GetManifestResourceStream(grabResFilename);
                try
                {
                    // The whole resource is read into one array sized from the stream length, then
                    // written under its resource name in the temp folder.
                    arrBytes = new byte[fsSrc.Length];
                    fsSrc.Read(arrBytes, 0, (int)fsSrc.Length);
                    string fname = Path.Combine(tmpFolderPath, grabResFilename);
                    File.WriteAllBytes(fname, arrBytes);

                    // 2) Load native library functions
                    libLoaded = WindowsLoadNativeLib(fname);
                    // The Windows loader is tried first; where kernel32 is absent it fails, and
                    // dlopen is used on the same file.
                    if (!libLoaded)
                        libLoaded = LinuxLoadNativeLib(fname);

                    if (libLoaded)
                        return;
                }
                finally
                {
                    // The stream is disposed on every path, including the early return after a
                    // successful load and any exception thrown while writing the file.
                    if (fsSrc != null)
                        fsSrc.Dispose();
                }
            }

            // Native library not loaded
            throw new System.Exception("Failed to load native library");
        }

        /// <summary>
        /// Loads libName and binds all sixteen exports, returning true only if every step succeeds.
        /// A missing export makes GetProcAddress return IntPtr.Zero, on which
        /// GetDelegateForFunctionPointer throws; that exception and the failed-load exception are
        /// caught, so the result is just false. Delegates bound before the failure keep their
        /// values until a later attempt overwrites them.
        /// </summary>
        static bool WindowsLoadNativeLib( string libName )
        {
            try
            {
                // Load the library
                m_libHandle = LoadLibrary( libName );
                if ( m_libHandle == IntPtr.Zero )
                    throw new System.Exception( "Failed to load library " + libName );

                IntPtr procAddr;

                // Copy Unmanaged functions to managed ones
                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_SetLogFile" );
                m_SetLogFile = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetLogFileDelegate ) ) as SetLogFileDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_SetLogLevel" );
                m_SetLogLevel = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetLogLevelDelegate ) ) as SetLogLevelDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_SetWaitCardTimeout" );
                m_SetWaitCardTimeout = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetWaitCardTimeoutDelegate ) ) as SetWaitCardTimeoutDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_SetProductDeliveryTimeout" );
                m_SetProductDeliveryTimeout = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetProductDeliveryTimeoutDelegate ) ) as SetProductDeliveryTimeoutDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_GetCurrentState" );
                m_GetCurrentState = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( GetCurrentStateDelegate ) ) as GetCurrentStateDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_InitializeTcpServer" );
                m_InitializeTcpServer = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( InitializeTcpServerDelegate ) ) as InitializeTcpServerDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_InitializeRs232KISS" );
                m_InitializeRs232KISS = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( InitializeRs232KISSDelegate ) ) as InitializeRs232KISSDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_Close" );
                m_Close = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( CloseDelegate ) ) as CloseDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_GetVersion" );
                m_GetVersion = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( GetVersionDelegate ) ) as GetVersionDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_Payment" );
                m_Payment = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( PaymentDelegate ) ) as PaymentDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_Autorisation" );
                m_Autorisation = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( AutorisationDelegate ) ) as AutorisationDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_Record" );
                m_Record = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( RecordDelegate ) ) as RecordDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_Cancel" );
                m_Cancel = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( CancelDelegate ) ) as CancelDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_GetTicket" );
                m_GetTicket = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( GetTicketDelegate ) ) as GetTicketDelegate;

                procAddr = GetProcAddress( m_libHandle, "ComValinaBE_DLL_FreeBuffer" );
                m_FreeBuffer = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( FreeBufferDelegate ) ) as FreeBufferDelegate;

                procAddr = GetProcAddress(m_libHandle, "ComValinaBE_DLL_SendCommand");
                m_SendCommand = Marshal.GetDelegateForFunctionPointer(procAddr, typeof(SendCommandDelegate)) as SendCommandDelegate;
                // The same address is bound a second time with the pointer-based signature, which
                // SendCommand uses when there is nothing to send.
                m_SendCommand2 = Marshal.GetDelegateForFunctionPointer(procAddr, typeof(SendCommandDelegate2)) as SendCommandDelegate2;

                return true;
            }
            catch ( System.Exception )
            {
            }

            return false;
        }

        /// <summary>
        /// Same steps as WindowsLoadNativeLib, but through dlopen and dlsym. dlsym returns
        /// IntPtr.Zero for a missing symbol, which again makes the delegate conversion throw and
        /// the method return false.
        /// </summary>
        static bool LinuxLoadNativeLib( string libName )
        {
            try
            {
                // Load the library
                m_libHandle = dlopen( libName, RTLD_NOW );
                if ( m_libHandle == IntPtr.Zero )
                    throw new System.Exception( "Failed to load library " + libName );

                IntPtr procAddr;

                // Copy Unmanaged functions to managed ones
                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_SetLogFile" );
                m_SetLogFile = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetLogFileDelegate ) ) as SetLogFileDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_SetLogLevel" );
                m_SetLogLevel = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetLogLevelDelegate ) ) as SetLogLevelDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_SetWaitCardTimeout" );
                m_SetWaitCardTimeout = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetWaitCardTimeoutDelegate ) ) as SetWaitCardTimeoutDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_SetProductDeliveryTimeout" );
                m_SetProductDeliveryTimeout = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( SetProductDeliveryTimeoutDelegate ) ) as SetProductDeliveryTimeoutDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_GetCurrentState" );
                m_GetCurrentState = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( GetCurrentStateDelegate ) ) as GetCurrentStateDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_InitializeTcpServer" );
                m_InitializeTcpServer = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( InitializeTcpServerDelegate ) ) as InitializeTcpServerDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_InitializeRs232KISS" );
                m_InitializeRs232KISS = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( InitializeRs232KISSDelegate ) ) as InitializeRs232KISSDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_Close" );
                m_Close = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( CloseDelegate ) ) as CloseDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_GetVersion" );
                m_GetVersion = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( GetVersionDelegate ) ) as GetVersionDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_Payment" );
                m_Payment = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( PaymentDelegate ) ) as PaymentDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_Autorisation" );
                m_Autorisation = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( AutorisationDelegate ) ) as AutorisationDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_Record" );
                m_Record = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( RecordDelegate ) ) as RecordDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_Cancel" );
                m_Cancel = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( CancelDelegate ) ) as CancelDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_GetTicket" );
                m_GetTicket = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( GetTicketDelegate ) ) as GetTicketDelegate;

                procAddr = dlsym( m_libHandle, "ComValinaBE_DLL_FreeBuffer" );
                m_FreeBuffer = Marshal.GetDelegateForFunctionPointer( procAddr, typeof( FreeBufferDelegate ) ) as FreeBufferDelegate;

                procAddr = dlsym(m_libHandle, "ComValinaBE_DLL_SendCommand");
                m_SendCommand = Marshal.GetDelegateForFunctionPointer(procAddr, typeof(SendCommandDelegate)) as SendCommandDelegate;
                m_SendCommand2 = Marshal.GetDelegateForFunctionPointer(procAddr, typeof(SendCommandDelegate2)) as SendCommandDelegate2;

                return true;
            }
            catch ( System.Exception )
            {
            }

            return false;
        }

        public static void SetLogFile( string FilePath )
        {
            m_SetLogFile( FilePath );
        }

        /// <summary>
        /// The enum is passed as its number, so Warning becomes 2 and None becomes 0.
        /// </summary>
        public static void SetLogLevel( eComValinaBELogLevel logLevel )
        {
            m_SetLogLevel( (byte)logLevel );
        }

        /// <summary>
        /// The byte type limits this timeout to 0–255 seconds, while SetProductDeliveryTimeout
        /// takes a ushort and allows up to 65535.
        /// </summary>
        public static void SetWaitCardTimeout( byte timeoutSec )
        {
            m_SetWaitCardTimeout( timeoutSec );
        }

        public static void SetProductDeliveryTimeout( ushort timeoutSec )
        {
            m_SetProductDeliveryTimeout( timeoutSec );
        }

        public static eComValinaBEState GetCurrentState()
        {
            // The raw uint is cast without checking, so several flags can arrive as one value;
            // compare them with bitwise AND or HasFlag rather than equality.
            return (eComValinaBEState) m_GetCurrentState();	
        }

        /// <summary>
        /// InitializeTcpServer and InitializeRs232KISS hand back the native int status as is; no
        /// value is interpreted here.
        /// </summary>
        public static int InitializeTcpServer( UInt16 portNumber )
        {
            return m_InitializeTcpServer( portNumber );
        }
        public static int InitializeRs232KISS( string device, UInt32 speed )
        {
            return m_InitializeRs232KISS( device, speed );
        }

        /// <summary>
        /// Calls the same native routine that the finalizer of sd calls, so that routine can run a
        /// second time when sd is finalized.
        /// </summary>
        public static void Close()
        {
            m_Close();
        }

        public static string GetVersion()
        {
            // The native string is read up to its terminating zero and copied; unlike the ticket
            // and command buffers, this pointer is not handed to FreeBuffer.
            return Marshal.PtrToStringAnsi( m_GetVersion() );
        }

        /// <summary>
        /// Payment, Autorisation, Record and Cancel likewise pass their arguments and the native
        /// status straight through.
        /// </summary>
        public static int Payment( UInt32 amount, UInt32 actionIdentifier )
        {
            return m_Payment( amount, actionIdentifier );	
        }
        
        public static int Autorisation( UInt32 amount, UInt32 actionIdentifier )
        {
            return m_Autorisation( amount, actionIdentifier );	
        }

        public static int Record( UInt32 amount )
        {
            return m_Record( amount );	
        }

        public static int Cancel()
        {
            return m_Cancel();	
        }
        
        /// <summary>
        /// Returns the native status code. ticket holds copied text only when the status is 0 and
        /// the length is positive; otherwise it stays an empty string and no buffer is freed.
        /// </summary>
        public static int GetTicket( eComValinaBETypeTicket ticketType, out string ticket )
        {
            ticket = "";
            IntPtr ptr;
            uint len;

            // Get pointer en length from native method.
            int returnVal = m_GetTicket((UInt32) ticketType, out ptr, out len);
            
            // Convert from pointer to string.
            if ((returnVal == 0) && (len > 0))
            {
                // Exactly len bytes are copied, so the native buffer need not end in a zero byte;
                // the copy is made before FreeBuffer releases it.
                ticket = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr, (int) len);
                // Free buffer
                m_FreeBuffer(ptr);
            }

            return returnVal;			
        }        

        /// <summary>
        /// Returns the native status. recvBuf stays null, not empty, unless the status is 0 and the
        /// reply length is positive.
        /// </summary>
        public static int SendCommand(UInt16 cmdNumber, string emitBuf, out string recvBuf, UInt32 timeoutMs)
        {
            recvBuf = null;
            int returnVal;
            IntPtr recvBufPtr;
            UInt32 recvBufLength;
            // A null or empty emitBuf goes through the pointer signature, so the library receives
            // a null pointer with length 0.
            if (string.IsNullOrEmpty(emitBuf))
            {
                returnVal = m_SendCommand2(cmdNumber, IntPtr.Zero, 0, out recvBufPtr, out recvBufLength, timeoutMs);
            }
            else
            {
                // The length passed is emitBuf.Length, the count of .NET characters in the string.
                returnVal = m_SendCommand(cmdNumber, emitBuf, (UInt32)emitBuf.Length, out recvBufPtr, out recvBufLength, timeoutMs);
            }            

            // Convert from pointer to string.
            if ((returnVal == 0) && (recvBufLength > 0))
            {
                // The reply is copied by its reported length before m_FreeBuffer releases the
                // native buffer, so recvBuf stays valid afterwards.
                recvBuf = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(recvBufPtr, (int) recvBufLength);
                // Free buffer
                m_FreeBuffer(recvBufPtr);
            }

            return returnVal;
        }
    }
}
