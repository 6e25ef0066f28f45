/*
 * Installs itself as the thread's COM message filter so that calls rejected by a busy server are
 * retried; Register saves the previous filter and Revoke restores it, so they must be called in
 * that order.
 */
using System;
using System.Runtime.InteropServices;

namespace ToolboxInstaller
{
    public class OleMessageFilter : IOleMessageFilter
    {
        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        IOleMessageFilter mOldFilter;

        public void Register()
        {
            CoRegisterMessageFilter(this, out mOldFilter);
        }
        public void Revoke()
        {
            IOleMessageFilter oldFilter = null;
            CoRegisterMessageFilter(mOldFilter, out oldFilter);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return (int)SERVERCALL.SERVERCALL_ISHANDLED;
        }


        /// <summary>
        /// A return of 0 to 99 asks COM to retry after that many milliseconds, while -1 cancels,
        /// making the call fail.
        /// </summary>
        int IOleMessageFilter.RetryRejectedCall(System.IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            if (dwRejectType == (int)SERVERCALL.SERVERCALL_RETRYLATER)
            {
                return 99;  // try again instantaneously - don't leave the user waiting
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Lets pending messages get default processing while waiting.
        /// </summary>
        int IOleMessageFilter.MessagePending(System.IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return (int)PENDINGMSG.PENDINGMSG_WAITDEFPROCESS;
        }
    }
}
