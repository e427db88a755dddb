using System;
using System.Runtime.InteropServices;

namespace Elvotor.Util
{
    // The other half of PthreadCond: releases what the constructor made. A second call does nothing.
    partial class PthreadCond
    {
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (m_osType == osType.osTypeWindows)
            {
                NT_CloseHandle(m_sema);
                m_waiters_count_lock.Dispose();
                m_waiters_done.Dispose();
            }
            else
            {
                // pthread_cond_destroy waits for the waiters woken by Broadcast. m_mutex is kept:
                // such a waiter takes it once more on its way out.
                pthread_cond_destroy(m_cond);
                Marshal.FreeHGlobal(m_cond);
            }
            GC.SuppressFinalize(this);
        }
    }
}
