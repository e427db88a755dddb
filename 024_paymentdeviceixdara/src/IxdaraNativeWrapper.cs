using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace payment_device_ixdara
{
    /// <summary>
    /// Abstraction layer for the native library (DLL on windows, SO on linux)
    /// Use easy to use, elvotor style calls instead of cumbersome native calls
    /// </summary>

    internal class IxdaraNativeWrapper
    {
        private const string ModuleName = "IxdaraNativeWrapper";

        const int RTLD_NOW = 2;
        /// <summary>
        /// Size in bytes of every native message buffer, terminating zero included. Outgoing
        /// messages are therefore limited to 9998 characters.
        /// </summary>
        const uint MAX_BUFFER_LENGTH = 10000;

        /// <summary>
        /// Filled by SWimApiOpen and passed by every other call on this instance. It stays 0 until
        /// an open has been made.
        /// </summary>
        uint m_IdInstance;
        // common static members for DLL unmanaged opcodes
        static Boolean m_libLoaded = false;
        /// <summary>
        /// The handle, load flag, instance count and the five delegates are static. All wrappers
        /// share one loaded library, and each wrapper keeps its own IdInstance.
        /// </summary>
        static IntPtr m_libHandle = IntPtr.Zero;
        static int m_InstanceCount = 0;

        /// <summary>
        /// constructor
        /// 1. library loading
        /// 2. Set pointers to unmanageable functions 
        /// </summary>
        public IxdaraNativeWrapper()
        {
            // m_libLoaded becomes true only when all five functions resolve. A failed or partial
            // load is retried by the next constructor, which overwrites m_libHandle.
            if(m_libLoaded == false)
            {
                // first instance, load the DLL and set function pointer
                LoadNativeLib();
            }

            // LoadNativeLib reports failure through this flag and does not throw. The count grows
            // only for wrappers that got a loaded library.
            if(m_libLoaded == false)
            {
                throw new Exception("Failed to load native library");
            }

            m_InstanceCount++;
        }

        // destructor
        ~IxdaraNativeWrapper()
        {
            // The garbage collector decides when this runs, on its own thread. The library is
            // released only once the last wrapper has been collected, not when it is last used.
            m_InstanceCount--;
            if((m_InstanceCount == 0) && (m_libLoaded == true))
            {
                // last instance closing, free the DLL
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, "~IxdaraNativeWrapper() last instance unloaded, unload native library");
                // The delegates point into the library's code, so they are cleared before the
                // handle is freed. A later constructor loads everything again.
                m_SWimApiOpen = null;
                m_SWimApiClose = null;
                m_SWimApiSendMessage = null;
                m_SWimApiGetMessage = null;
                m_SWimApiWaitSynchro = null;
                m_libLoaded = false;

                if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    FreeLibrary(m_libHandle);
                    m_libHandle = IntPtr.Zero;
                }
                else
                {
                    dlclose(m_libHandle);
                    m_libHandle = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Load the DLL and the function that we need, do this only once (singleton)
        /// </summary>
        private static Boolean LoadNativeLib()
        {
            // This is only a warning. Loading still goes ahead, and an architecture mismatch then
            // shows up as a load failure.
            if(Environment.Is64BitProcess)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.WARNING, ModuleName, "LoadNativeLib() WARNING process is 64bits, ixdara lib is probably not compatible");
            }

            // Path.Combine throws when NativeLibFolder is null. The catch turns that, like any
            // loader exception, into a false return, so NativeLibFolder must be set before the
            // first wrapper is created.
            try
            {
                Boolean rslt;
                // detect OS and use proper function
                if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    string libName = Path.Combine(NativeLibFolder, $"libWCL_DLL.so.unmangled");
                    Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"LoadNativeLib() try linux");
                    rslt = LinuxLoadNativeLib(libName);
                }
                else if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string libName = Path.Combine(NativeLibFolder, $"wcl_dll.dll");
                    Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"LoadNativeLib() try windows");
                    rslt = WindowsLoadNativeLib(libName);
                }
                else
                {
                    Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"LoadNativeLib() ERROR unable to detect OS");
                    rslt = false;
                }

                // rslt is true only when the library and all five symbols were found.
                if(rslt == true)
                {
                    m_libLoaded = true;
                }

                return rslt;
            }
            catch(Exception e)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"LoadNativeLib() ERROR failed with exception {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Static DLL loading, allow to set specific folder
        /// </summary>
        public static string NativeLibFolder { get; set; }

        // linux library, default location, fallback to application folder
        [DllImport("libdl.so.2")]
        protected static extern IntPtr dlopen(String filename, int flags);

        [DllImport("libdl.so.2")]
        protected static extern IntPtr dlsym(IntPtr handle, String symbol);

        [DllImport("libdl.so.2")]
        protected static extern int dlclose(IntPtr handle);

        // windows library, delay loading from application folder to handle managed/unmanaged dll
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        protected static extern IntPtr LoadLibrary(string filename);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        protected static extern IntPtr GetProcAddress(IntPtr hModule, string procname);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        protected static extern bool FreeLibrary(IntPtr hModule);

        // Windows specific loading
        static Boolean WindowsLoadNativeLib(string libName)
        {
            IntPtr procAdress;
            Boolean rslt = true;

            // A full path is passed, so the library file is taken from NativeLibFolder.
            m_libHandle = LoadLibrary(libName);

            if(m_libHandle == IntPtr.Zero)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"WindowsLoadNativeLib() ERROR failed to load native library {libName}");
                rslt = false;
            }

            // Each step runs only while rslt is still true. The first missing symbol ends the
            // sequence, and the remaining delegates keep their earlier value.
            if(rslt == true)
            {
                procAdress = GetProcAddress(m_libHandle, "SWimApiOpen");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    // The delegate type fixes the argument list and the StdCall convention for
                    // every later call. It has to match the native export exactly, or arguments
                    // are passed wrongly.
                    m_SWimApiOpen = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiOpenDelegate)) as SWimApiOpenDelegate;
                    if(m_SWimApiOpen == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = GetProcAddress(m_libHandle, "SWimApiClose");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiClose = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiCloseDelegate)) as SWimApiCloseDelegate;
                    if(m_SWimApiClose == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = GetProcAddress(m_libHandle, "SWimApiSendMessage");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiSendMessage = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiSendMessageDelegate)) as SWimApiSendMessageDelegate;
                    if(m_SWimApiSendMessage == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = GetProcAddress(m_libHandle, "SWimApiGetMessage");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiGetMessage = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiGetMessageDelegate)) as SWimApiGetMessageDelegate;
                    if(m_SWimApiGetMessage == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = GetProcAddress(m_libHandle, "SWimApiWaitSynchro");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiWaitSynchro = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiWaitSynchroDelegate)) as SWimApiWaitSynchroDelegate;
                    if(m_SWimApiWaitSynchro == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == false)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "WindowsLoadNativeLib() ERROR failed to load one or more functions");
            }

            return rslt;
        }

        // Linux specific loading
        static Boolean LinuxLoadNativeLib(string libName)
        {
            IntPtr procAdress;
            Boolean rslt = true;

            // RTLD_NOW resolves every undefined symbol at load time. A missing dependency
            // therefore makes dlopen fail here rather than at the first call.
            m_libHandle = dlopen(libName, RTLD_NOW);

            if(m_libHandle == IntPtr.Zero)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"LinuxLoadNativeLib() ERROR failed to load native library {libName}");
                rslt = false;
            }

            if(rslt == true)
            {
                // dlsym looks up exactly this name, so the library must export the functions under
                // these plain names.
                procAdress = dlsym(m_libHandle, "SWimApiOpen");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiOpen = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiOpenDelegate)) as SWimApiOpenDelegate;
                    if(m_SWimApiOpen == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = dlsym(m_libHandle, "SWimApiClose");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiClose = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiCloseDelegate)) as SWimApiCloseDelegate;
                    if(m_SWimApiClose == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = dlsym(m_libHandle, "SWimApiSendMessage");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiSendMessage = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiSendMessageDelegate)) as SWimApiSendMessageDelegate;
                    if(m_SWimApiSendMessage == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = dlsym(m_libHandle, "SWimApiGetMessage");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiGetMessage = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiGetMessageDelegate)) as SWimApiGetMessageDelegate;
                    if(m_SWimApiGetMessage == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == true)
            {
                procAdress = dlsym(m_libHandle, "SWimApiWaitSynchro");
                if(procAdress == IntPtr.Zero)
                {
                    rslt = false;
                }

                if(rslt == true)
                {
                    m_SWimApiWaitSynchro = Marshal.GetDelegateForFunctionPointer(procAdress, typeof(SWimApiWaitSynchroDelegate)) as SWimApiWaitSynchroDelegate;
                    if(m_SWimApiWaitSynchro == null)
                    {
                        rslt = false;
                    }
                }
            }

            if(rslt == false)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, "LinuxLoadNativeLib() ERROR failed to load one or more functions");
            }

            return rslt;
        }

        /// <summary>
        /// Wrapper for SWimApiError SWimApiOpen( uint *IdInstance, uint TypeClient, uint ModeEvent, uint ModeInterface, uint LDebug, char *FileTrace, uint ModuloTrace, 
        ///                                       uint IdStation, uint Lang, char *Path, uint ModeEcho, uint TimeoutMaxMessage, uint ModeOffline, 
        ///                                       char *PathServeur, uint Scellement, char *PathMemoireDouble, uint NbJoursSauves);
        /// Wrapper rely on default parameters compared to base api
        /// </summary>
        /// <returns>0 if success</returns>
        public SWimApiError SWimApiOpen(string FileTrace, uint ModuloTrace, uint IdStation, string clientPath, uint ModeEcho)
        {
            // changing directory because the ixdara dll works differently in this respect, compared to our usual design
            // they load files present in current directory without specifying the folder in their config files
            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"SWimApiOpen() before loading, current directory is{Directory.GetCurrentDirectory()}");
            // This changes the working directory of the whole process, not just of the library.
            // Every relative path opened afterwards anywhere in the application resolves against
            // the folder of clientPath. A null clientPath makes SetCurrentDirectory throw.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(clientPath));
            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"SWimApiOpen() directory is now{Directory.GetCurrentDirectory()}");

            Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"SWimApiOpen(&IdInstance, 1, 1, 0, 1, {FileTrace}, {ModuloTrace}, {IdStation}, 250, {clientPath}, {ModeEcho}, 20, 0, null, 0, null, 0");
            // The fixed arguments, in order, are TypeClient 1, ModeEvent 1, ModeInterface 0,
            // LDebug 1, Lang 250, TimeoutMaxMessage 20, ModeOffline 0, Scellement 0 and
            // NbJoursSauves 0. PathServeur and PathMemoireDouble are null pointers. The log line
            // above repeats these values and must be changed with them.
            Int32 rslt = m_SWimApiOpen(out m_IdInstance, 1, 1, 0, 1, FileTrace, ModuloTrace, IdStation, 250, clientPath, ModeEcho, 20, 0, IntPtr.Zero, 0, IntPtr.Zero, 0);

            // Any nonzero status is cast to SWimApiError as it is. Codes outside the enum come
            // back as plain numbers.
            if(rslt == 0)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"SWimApiOpen suceeded, IdInstance={m_IdInstance}");
            }
            else
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"SWimApiOpen failed, status={rslt}");
            }

            return (SWimApiError)rslt;
        }

        /// <summary>
        /// Wrapper for SWimApiError SWimApiClose ( uint IdInstance, uint TypeClient);
        /// Wrapper rely on default parameters compared to base api
        /// </summary>
        /// <returns>0 if success</returns>
        public SWimApiError SWimApiClose()
        {
            // This uses the IdInstance obtained by SWimApiOpen on this wrapper.
            return (IxdaraNativeWrapper.SWimApiError)m_SWimApiClose(m_IdInstance, 0);
        }

        /// <summary>
        /// Wrapper for SWimApiError SWimApiSendMessage (uint IdInstance, char *IdService, char *Message, uint *MessageLenPtr);
        /// Wrapper rely on default parameters compared to base api
        /// </summary>
        /// <param name="IdService">e.g. SOCKET_SERVEUR </param>
        /// <param name="message"></param>
        /// <returns>0 if success</returns>
        public SWimApiError SWimApiSendMessage(string IdService, String message)
        {
            // The limit is MAX_BUFFER_LENGTH - 2 = 9998 characters, which leaves room for the zero
            // written below. A 9999-character message returns SWIMAPI_ERROR_OVERFLOW, and a null
            // message throws here.
            if(message.Length >= (MAX_BUFFER_LENGTH - 1))
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"ERROR SWimApiSendMessage message too long");
                return SWimApiError.SWIMAPI_ERROR_OVERFLOW;
            }

            // messageLen receives the buffer size, 10000, not the text length. The end of the text
            // is marked only by the zero byte.
            IntPtr message_p = Marshal.AllocHGlobal((int)MAX_BUFFER_LENGTH);
            uint maxLength = MAX_BUFFER_LENGTH;

            if(message_p == IntPtr.Zero)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"ERROR SWimApiSendMessage failed to allocate buffer");
                return SWimApiError.SWIMAPI_ERROR_OVERFLOW;
            }

            // Encoding.ASCII gives one byte per character, with non-ASCII characters becoming '?'.
            // message.Length is therefore also the number of bytes copied.
            Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(message), 0, message_p, message.Length);
            Marshal.WriteByte(message_p, message.Length, 0);

            // Strings in these delegates are marshalled as ANSI, the default character set for
            // delegates.
            Int32 rslt = m_SWimApiSendMessage(m_IdInstance, IdService, message_p, ref maxLength);
            // The buffer is freed right after the call returns, so the native side must not keep
            // the pointer.
            Marshal.FreeHGlobal(message_p);

            if(rslt == 0)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.NOTICE, ModuleName, $"SWimApiSendMessage suceeded, service={IdService} message={message}");
            }
            else
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"SWimApiSendMessage failed, status={rslt} service={IdService} message={message}");
            }

            return (SWimApiError)rslt;
        }

        /// <summary>
        /// Wrapper for SWimApiError SWimApiWaitSynchro (uint IdInstance, uint timeoutMs);
        /// Wrapper rely on default parameters compared to base api
        /// </summary>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        public SWimApiError SWimApiWaitSynchro(uint timeoutMs)
        {
            // timeoutMs and the returned status pass through unchanged. Interpreting the result is
            // left to the caller.
            return (SWimApiError)m_SWimApiWaitSynchro(m_IdInstance, timeoutMs);
        }


        /// <summary>
        /// Wrapper for SWimApiError SWimApiGetMessage (uint IdInstance, char *IdServicePtr, char *Message, uint *MessageLenPtr);
        /// Wrapper rely on default parameters compared to base api
        /// </summary>
        /// <param name="IdService">out e.g. SOCKET_SERVEUR </param>
        /// <param name="message">out</param>
        /// <returns></returns>
        public SWimApiError SWimApiGetMessage(out string IdService, out String message)
        {
            // Both outputs stay null unless the native call returns 0.
            IdService = null;
            message = null;

            IntPtr message_p = Marshal.AllocHGlobal((int)MAX_BUFFER_LENGTH);
            IntPtr IdService_p;
            // On input this is the capacity of message_p, 10000. On output it is the length the
            // native side reports, which is used below to cut the message.
            uint maxLength = MAX_BUFFER_LENGTH;

            if(message_p == IntPtr.Zero)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"ERROR SWimApiSendMessage failed to allocate buffer");
                return SWimApiError.SWIMAPI_ERROR_OVERFLOW;
            }

            // No size is passed for the service buffer. It gets the same 10000 bytes as the
            // message buffer.
            IdService_p = Marshal.AllocHGlobal((int)MAX_BUFFER_LENGTH);
            if(IdService_p == IntPtr.Zero)
            {
                Elvotor.Util.LogFile.WriteLine(Elvotor.Util.LogFile.eLogLevel.ERROR, ModuleName, $"ERROR SWimApiSendMessage failed to allocate service buffer");
                return SWimApiError.SWIMAPI_ERROR_OVERFLOW;
            }

            Int32 rslt = m_SWimApiGetMessage(m_IdInstance, IdService_p, message_p, ref maxLength);
            if(rslt == 0)
            {
                // The message is read for exactly maxLength bytes, so embedded zero bytes are
                // kept. The service name is read up to its first zero byte.
                message = Marshal.PtrToStringAnsi(message_p, (int)maxLength);
                IdService = Marshal.PtrToStringAnsi(IdService_p);
            }
            // Both buffers are freed whatever the status. Any strings have already been copied
            // into managed memory.
            Marshal.FreeHGlobal(message_p);
            Marshal.FreeHGlobal(IdService_p);

            return (SWimApiError)rslt;
        }

        /// Error list from ixdara manual
        public enum SWimApiError : int
        {
            /// <summary>
            /// Everything is OK
            /// </summary>
            SWIMAPI_OK,
            /// <summary>
            /// Internal error
            /// </summary>           
            SWIMAPI_ERROR_EXEC,
            /// <summary>
            /// The buffer is too small
            /// </summary>
            SWIMAPI_ERROR_LG_BUF,
            /// <summary>
            /// The frame syntax is not conformed
            /// </summary>
            SWIMAPI_ERROR_SYNT1,  
            /// <summary>
            /// Incorrect frame syntax
            /// </summary>
            SWIMAPI_ERROR_SYNT2,
            /// <summary>
            /// Unknown service
            /// </summary>
            SWIMAPI_ERROR_SERV,
            /// <summary>
            /// Chrono exits
            /// </summary>
            SWIMAPI_ERROR_CHRONO,
            /// <summary>
            /// The message is not received yet
            /// </summary>
            SWIMAPI_ERROR_NO_MESS,
            /// <summary>
            /// Internal error (reserved)
            /// </summary>
            SWIMAPI_ERROR_INTERNAL,
            /// <summary>
            /// Too many messages (internal error)
            /// </summary>
            SWIMAPI_ERROR_OVERFLOW,
            /// <summary>
            /// Already opened
            /// </summary>
            SWIMAPI_ERROR_ALREADY,
        };

        // Library method
        // SWimApiOpen ( uint *IdInstance, uint TypeClient, uint ModeEvent, uint ModeInterface, uint LDebug, char *FileTrace, uint ModuloTrace, uint IdStation, uint Lang, char *Path, uint ModeEcho, uint TimeoutMaxMessage, uint ModeOffline, char *PathServeur, uint Scellement, char *PathMemoireDouble, uint NbJoursSauves);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SWimApiOpenDelegate(out uint IdInstance, uint TypeClient, uint ModeEvent, uint ModeInterface, uint LDebug, string FileTrace, uint ModuloTrace, uint IdStation, uint Lang, string Path, uint ModeEcho, uint TimeoutMaxMessage, uint ModeOffline, IntPtr PathServeurPtr, uint Scellement, IntPtr PathMemoireDoublePtr, uint NbJoursSauves);

        // SWimApiClose (IdInstance, TypeClient);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SWimApiCloseDelegate(uint IdInstance, uint TypeClient);

        // SWimApiSendMessage (IdInstance, IdService, Message, MessageLenPtr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SWimApiSendMessageDelegate(uint IdInstance, string IdService, IntPtr messagePtr, ref uint messageLen);

        // SWimApiGetMessage (IdInstance, IdServicePtr, Message, MessageLenPtr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SWimApiGetMessageDelegate(uint IdInstance, IntPtr IdServicePtr, IntPtr messagePtr, ref uint messageLen);

        // SWimApiWaitSynchro (IdInstance, timeoutMs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SWimApiWaitSynchroDelegate(uint IdInstance, uint timeoutMs);


        // One per DLL loaded, static

        // C# function emulating native calls
        static SWimApiOpenDelegate m_SWimApiOpen = null;
        static SWimApiCloseDelegate m_SWimApiClose = null;
        static SWimApiSendMessageDelegate m_SWimApiSendMessage = null;
        static SWimApiGetMessageDelegate m_SWimApiGetMessage = null;
        static SWimApiWaitSynchroDelegate m_SWimApiWaitSynchro = null;
    }
}
