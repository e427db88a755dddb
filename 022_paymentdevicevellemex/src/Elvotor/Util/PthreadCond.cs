/*
 * Provides a condition variable that uses a System.Threading.Mutex as its supporting lock,
 * choosing a native implementation once per instance in the constructor. On Linux it wraps a libc
 * pthread condition and a private pthread mutex, releasing the caller's Mutex around the native
 * wait and taking it back afterwards. On any other platform it builds the condition from a kernel
 * semaphore that waiters block on, a count of waiters guarded by its own Mutex, and an
 * AutoResetEvent that lets Broadcast wait until every released waiter has woken. Wait, Signal and
 * Broadcast only dispatch to the matching platform method; callers must hold the external Mutex
 * when calling Wait, and hold it again on return.
 */
using Elvotor.Util;
using System;
using System.Runtime.InteropServices;
using System.Threading;

/// Pthread wrapper : cond/mutex functions
namespace Elvotor.Util
{
    partial class PthreadCond : IDisposable
    {
        #region WindowsAPI

        [StructLayout(LayoutKind.Sequential)]
        public class SecurityAttributes
        {
            uint nLegnth;
            Int32 lpSecurityDescriptor;
            [MarshalAs(UnmanagedType.VariantBool)]
            bool bInheritHandle;
        }

        /// <summary>
        /// These kernel32 imports back the Windows path only.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateSemaphore", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern UInt32 NT_CreateSemaphore(IntPtr auth, int initialCount, int maximumCount, string name);

        [DllImport("kernel32", EntryPoint = "WaitForSingleObject", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern UInt32 NT_WaitForSingleObject(UInt32 hHandle, UInt32 dwMilliseconds);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern UInt32 SignalObjectAndWait(UInt32 hObjectToSignal,
        UInt32 hObjectToWaitOn, UInt32 dwMilliseconds, bool bAlertable);

        [DllImport("kernel32", EntryPoint = "ReleaseSemaphore", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        private static extern bool NT_ReleaseSemaphore(UInt32 hHandle, int lReleaseCount, out Int32 lpPreviousCount);

        [DllImport("kernel32", EntryPoint = "CloseHandle", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        private static extern bool NT_CloseHandle(UInt32 hHandle);

        [DllImport("kernel32", EntryPoint = "GetLastError", SetLastError = true)]
        private static extern UInt32 NT_GetLastError();

        #endregion /* Windows API */

        #region LinuxAPI

        /// <summary>
        /// Two 64-bit fields, matching struct timespec on 64-bit Linux; passed by reference to
        /// clock_gettime and pthread_cond_timedwait.
        /// </summary>
        internal struct timespec_s
        {
            public Int64 tv_sec;   /* Seconds.  */
            public Int64 tv_nsec;  /* Nanoseconds.  */
        };

        /// <summary>
        /// These libc imports back the Linux path only; their int results are pthread error codes,
        /// with 0 meaning success.
        /// </summary>
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_cond_init(IntPtr cond, IntPtr cond_attr);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_cond_signal(IntPtr cond);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_cond_broadcast(IntPtr cond);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_cond_wait(IntPtr cond, IntPtr mutex);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_cond_timedwait(IntPtr cond, IntPtr mutex, ref timespec_s abstime);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_cond_destroy(IntPtr cond);

        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_mutex_init(IntPtr mutex, IntPtr mutexattr);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_mutex_lock(IntPtr mutex);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_mutex_unlock(IntPtr mutex);
        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 pthread_mutex_destroy(IntPtr mutex);

        [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 clock_gettime(UInt32 clk_id, ref timespec_s tp);
        #endregion /* Linux API */

        private enum osType {osTypeLinux=0, osTypeWindows=1};

        private const string ModuleName = "Pthread";
        /// The cond_lock variable is used to lock the conditional
        private int m_waiters_count;
        private Mutex m_waiters_count_lock;
        /// <summary>
        /// Handle of the semaphore that waiters block on; it is created with count 0, so a Wait
        /// blocks until Signal or Broadcast releases it.
        /// </summary>
        private UInt32 m_sema;
        /// <summary>
        /// Set by the last waiter to leave after a broadcast, which lets BroadcastWindows return.
        /// </summary>
        private AutoResetEvent m_waiters_done;
        /// <summary>
        /// True from a broadcast until its last waiter has left; it tells waiters which of them
        /// must set m_waiters_done.
        /// </summary>
        private bool m_was_broadcast;
        private bool m_disposed;

        private osType m_osType;
        private IntPtr m_cond;
        private IntPtr m_mutex;

        /// <summary>
        /// Construct the mutex.
        /// </summary>
        public PthreadCond()
        {
            // Any platform other than Linux takes the Windows path, and the choice is fixed for
            // the life of the instance.
            if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                m_osType = osType.osTypeLinux;
            }
            else
            {
                m_osType = osType.osTypeWindows;
            }
            if(m_osType == osType.osTypeWindows)
            {
                this.m_waiters_count = 0;
                this.m_was_broadcast = false;
                m_sema = NT_CreateSemaphore(IntPtr.Zero, 0, Int32.MaxValue, null);
                this.m_waiters_count_lock = new Mutex();
                this.m_waiters_done = new AutoResetEvent(false);
                this.m_disposed = false;
            }
            else
            {
                // Each native object gets 255 bytes of unmanaged memory and is initialised with
                // default attributes.
                m_cond = Marshal.AllocHGlobal(255);
                pthread_cond_init(m_cond, IntPtr.Zero);
                m_mutex = Marshal.AllocHGlobal(255);
                pthread_mutex_init(m_mutex, IntPtr.Zero);
                this.m_disposed = false;
            }            
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~PthreadCond()
        {
            Dispose();
        }
        /// <summary>
        /// The Wait method is a generic function to enter a condition variable wait.
        /// </summary>
        /// <param name="external_mutex">the supporting mutex for the condition variable.
        ///   This mutex MUST be held by the calling thread on call</param>
        /// <returns>0 for success, -1 for error.</returns>
        public int Wait(Mutex external_mutex)
        {
            if (m_osType == osType.osTypeWindows)
            {
                return WaitWindows(external_mutex);
            }
            return WaitLinux(external_mutex);
        }
        private int WaitLinux(Mutex external_mutex)
        {
            // Sanity check parameters
            if (external_mutex == null)
            {
                return -1;
            }
            // pthread_cond_wait needs m_mutex held on entry. It releases the mutex while blocked
            // and takes it again before returning. m_mutex is let go before the external mutex is
            // taken again, so a thread that holds the external one can still Wait or Signal.
            pthread_mutex_lock(m_mutex);
            external_mutex.ReleaseMutex();
            pthread_cond_wait(m_cond, m_mutex);
            pthread_mutex_unlock(m_mutex);
            external_mutex.WaitOne();

            // The pthread results do not affect the return value, so any non-null mutex gives 0.
            return 0;
        }
        private int WaitWindows(Mutex external_mutex)
        {
            bool lastWaiter = false;
            uint res;
            // Sanity check parameters
            if (external_mutex == null)
            {
                return -1;
            }
            // Lock the counter so that it can be incremented
            m_waiters_count_lock.WaitOne();
            // The count goes up before the external mutex is let go, so a Signal or Broadcast that
            // runs as soon as the mutex is free already sees this thread and releases the
            // semaphore for it.
            m_waiters_count = m_waiters_count + 1;
            m_waiters_count_lock.ReleaseMutex();

            // will update mutex to semaphore and wait
            res = SignalObjectAndWait((UInt32)external_mutex.SafeWaitHandle.DangerousGetHandle(), m_sema, UInt32.MaxValue, false);

            // save count of waiters
            m_waiters_count_lock.WaitOne();
            m_waiters_count = m_waiters_count - 1;
            // While a broadcast is under way, the thread that brings the count to zero is the last
            // one released and must wake the broadcaster.
            if (m_was_broadcast && m_waiters_count == 0)
            {
                lastWaiter = true;
            }
            m_waiters_count_lock.ReleaseMutex();

            if (lastWaiter)
            {
                // Sets m_waiters_done and starts waiting for the external mutex in one call, so
                // the broadcaster resumes only after this thread is already waiting for the mutex.
                WaitHandle.SignalAndWait(m_waiters_done, external_mutex);
            }
            else
            {
                external_mutex.WaitOne(); // re-accuire the mutex
            }

            return 0;
        }

        /// <summary>
        /// The Wait method do the same as Wait but with a timeout.
        /// </summary>
        /// <param name="external_mutex">the supporting mutex for the condition variable.
        ///   This mutex MUST be held by the calling thread on call</param>
        /// <param name="timeout">timeout value in milliseconds</param>
        /// <returns>0 for success, -1 for error</returns>
        public int Wait(Mutex external_mutex,TimeSpan timeout)
        {
            if (m_osType == osType.osTypeWindows)
            {
                return WaitWindows(external_mutex,timeout);
            }
            return WaitLinux(external_mutex, timeout);
        }
        private int WaitLinux(Mutex external_mutex, TimeSpan timeout)
        {
            // The deadline is taken from the clock before m_mutex is locked, so time spent getting
            // the lock counts against the timeout.
            timespec_s abstime = TimeoutToAbsTime((Int32)timeout.TotalMilliseconds);

            // Sanity check parameters
            if (external_mutex == null)
            {
                return -1;
            }

            pthread_mutex_lock(m_mutex);
            external_mutex.ReleaseMutex();

            Int32 rc = pthread_cond_timedwait(m_cond, m_mutex, ref abstime);

            pthread_mutex_unlock(m_mutex);
            external_mutex.WaitOne();
            // Any non-zero result, including a timeout, is reported as -1, and the external mutex
            // is held again either way.
            return rc == 0 ? 0 : -1;
        }
        private int WaitWindows(Mutex external_mutex, TimeSpan timeout)
        {
            // The fractional part is cut off, so a timeout of 1.9 ms waits 1 ms.
            Int32 timeoutMs = (Int32)timeout.TotalMilliseconds;
            bool lastWaiter = false;
            bool retValue;
            uint res;

            // Sanity check parameters
            if (external_mutex == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, "pthread", "Wait() ERROR mutex is null\n");
                return -1;
            }
            // Lock the counter so that it can be incremented
            m_waiters_count_lock.WaitOne();
            m_waiters_count = m_waiters_count + 1;
            m_waiters_count_lock.ReleaseMutex();

            // will update mutex to semaphore and wait
            res = SignalObjectAndWait((UInt32)external_mutex.SafeWaitHandle.DangerousGetHandle(), m_sema, (UInt32)timeoutMs, false);
            switch (res)
            {
                case 0: // Semaphore acquired
                    retValue = true;
                    break;
                case 0x00000102:    // WAIT_TIMEOUT
                    retValue = false;
                    break;
                default:    // error
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, "pthread", "Wait() ERROR SignalObjectAndWait returned status= " + res.ToString() + " last error=" + NT_GetLastError().ToString());
                    retValue = false;
                    break;
            }

            // save count of waiters
            m_waiters_count_lock.WaitOne();
            m_waiters_count = m_waiters_count - 1;
            if (m_was_broadcast && m_waiters_count == 0)
            {
                lastWaiter = true;
            }
            m_waiters_count_lock.ReleaseMutex();

            if (lastWaiter)
            {
                WaitHandle.SignalAndWait(m_waiters_done, external_mutex);
            }
            else
            {
                external_mutex.WaitOne(); // re-accuire the mutex
            }
            if (retValue == false)
            {
                return -1;
            }
            return 0;
        }

        #region convert timeout to ABSOLUTETIME
        static private timespec_s TimeoutToAbsTime(Int32 timeoutMs)
        {
            timespec_s abstime;

            abstime = new timespec_s();

            // Clock 0 is CLOCK_REALTIME, the clock that pthread_cond_timedwait measures an
            // absolute deadline against by default.
            clock_gettime(0, ref abstime);
            abstime.tv_sec += (UInt32)(timeoutMs / 1000);
            abstime.tv_nsec += (UInt32)((timeoutMs % 1000) * 1000000);
            // Carries whole seconds out of tv_nsec: from 900,000,000 ns now and a 1500 ms timeout,
            // tv_sec gains 1 and tv_nsec becomes 1,400,000,000, then the carry adds one more
            // second and leaves 400,000,000 ns.
            abstime.tv_sec += (UInt32)((ulong)abstime.tv_nsec / 1000000000);
            abstime.tv_nsec = (UInt32)((ulong)abstime.tv_nsec % 1000000000);

            return abstime;
        }
        #endregion /* convert timeout to ABSOLUTETIME */



        /// <summary>
        /// The Signal method unlock one of the threads waiting on the condition.
        /// </summary>
        /// <returns>0 for success, -1 for error</returns>
        public int Signal()
        {
            if (m_osType == osType.osTypeWindows)
            {
                return SignalWindows();
            }
            return SignalLinux();
        }
        private int SignalLinux()
        {
            pthread_mutex_lock(m_mutex);
            pthread_cond_signal(m_cond);
            // Holding m_mutex around the signal stops it from landing while a waiter is between
            // releasing the external mutex and entering pthread_cond_wait, so that waiter is not
            // missed.
            pthread_mutex_unlock(m_mutex);
            return 0;
        }
        private int SignalWindows()
        {
            bool haveWaiters = false;
            Int32 prev_count=0;

            m_waiters_count_lock.WaitOne();
            // A signal with no waiters is dropped rather than stored in the semaphore, so only
            // threads already counted can be woken, as with a condition variable.
            if (m_waiters_count > 0)
            {
                haveWaiters = true;
            }
            m_waiters_count_lock.ReleaseMutex();

            if (haveWaiters)
            {
                NT_ReleaseSemaphore(m_sema, 1, out prev_count);
            }
            return 0;
        }

        /// <summary>
        /// The Broadcast method unlock all waiting threads.
        /// </summary>
        /// <returns>0 for success, -1 for error</returns>
        public int Broadcast()
        {
            if (m_osType == osType.osTypeWindows)
            {
                return BroadcastWindows();
            }
            return BroadcastLinux();
        }
        private int BroadcastLinux()
        {
            pthread_mutex_lock(m_mutex);
            pthread_cond_broadcast(m_cond);
            pthread_mutex_unlock(m_mutex);
            return 0;
        }
        private int BroadcastWindows()
        {
            bool haveWaiters = false;

            m_waiters_count_lock.WaitOne();
            if (m_waiters_count > 0)
            {
                m_was_broadcast = true;
                haveWaiters = true;
            }

            if (haveWaiters)
            {
                Int32 prev_count = 0;
                // The semaphore is released once per current waiter while the count lock is still
                // held, so no new waiter can join this broadcast. With 3 waiters, for example, the
                // count falls from 3 to 2, 1 and 0 as they wake, and the third to wake sets
                // m_waiters_done.
                NT_ReleaseSemaphore(m_sema, m_waiters_count, out prev_count);

                m_waiters_count_lock.ReleaseMutex();

                // Blocks until the last released waiter has left, so all of them have woken before
                // the flag is cleared and Broadcast returns.
                m_waiters_done.WaitOne(); // wait for all the waiting threads to unlock
                m_was_broadcast = false;
            }
            else
            {
                m_waiters_count_lock.ReleaseMutex();
            }

            return 0;
        }
    }
}
