/*
 * Lists the user names signed in to Windows Terminal Services sessions on a named server and
 * answers yes/no and first-user questions from that list. ListUsers does the work. It opens a
 * server handle, enumerates the sessions, and reads each session's user and domain through
 * wtsapi32. It frees each native buffer it gets, and a finally block closes the handle.
 * IsUserLoggedIn and GetLoggedInUser only wrap ListUsers. A configuration flag, checked before any
 * enumeration, makes every caller see an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.localAssetScanner
{
    public class GetLastLoggedInUser
    {
        private AgentLog logger;

        /// <summary>
        /// A null logger leaves the field null, so every logging call below first checks for null.
        /// </summary>
        public GetLastLoggedInUser(AgentLog logger)
        {
            if (logger != null)
            {
                this.logger = logger;
            }
        }
        /// <summary>
        /// Reads the shared ApplianceConfig instance each time it is called, so a change to the
        /// flag applies to the next enumeration.
        /// </summary>
        private bool IsDisabled()
        {
            if (ApplianceConfig.Instance.DisableLastLoginDataCollection)
            {
                if (logger != null)
                    logger.Debug("Disabling LastLoginDataCollection.");
                return true;
            }
            if (logger != null)
                logger.Debug("ApplianceConfig DisableLastLoginDataCollection is false.");
            return false;
        }
        /// <summary>
        /// The native side sees only each member's numeric position, starting at zero, so the
        /// members must stay in this order.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }

        /// <summary>
        /// Filled from the State field of each native session entry, so the member order fixes how
        /// state numbers map to names.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        #region DllImports

        [DllImport("wtsapi32.dll")]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll")]
        private static extern Int32 WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// With the default ANSI character set, this binds the ANSI entry point, which matches the
        /// PtrToStringAnsi reads in ListUsers.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer, int sessionId, GetLastLoggedInUser.WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);



        /// <summary>
        /// Must match the native session entry exactly, because ListUsers steps through the
        /// returned array by this struct's marshaled size. That size is 24 bytes in a 64-bit
        /// process and 12 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }
        #endregion

        private Boolean Is2003Server()
        {
            // Retrieves information about the current operating system
            OperatingSystem OS = Environment.OSVersion;
            if (OS.Platform == PlatformID.Win32NT)
            {
                // Accepts only Windows NT version 5.2. For example, 5.1 or 6.0 return false.
                if (OS.Version.Major == 5)
                {
                    if (OS.Version.Minor == 2)
                    {
                        if (logger != null) logger.Info("This is windows 2003 server.");
                        return true;
                    }
                }

            }
            return false;
        }

        ///<summary>
        /// Opens a handle to the Terminal Services
        ///</summary>
        ///<param name="Name">the name of the RD Session Host server </param>
        ///<returns>Returns a handle to the specified terminal server </returns>
        private IntPtr OpenServer(String Name)
        {
            return WTSOpenServer(Name);
        }

        private void CloseServer(IntPtr ServerHandle)
        {
            if (ServerHandle != IntPtr.Zero)
                WTSCloseServer(ServerHandle);
        }

        public List<String> ListUsers(String ServerName)
        {
            IntPtr server = IntPtr.Zero;
            try
            {
                // The handle is opened before the disabled check, so the finally block also closes
                // it on the early return.
                server = OpenServer(ServerName);
                List<String> Users = new List<String>();
                if (IsDisabled())
                {
                    return Users;
                }
                IntPtr SessionInfoPtr = IntPtr.Zero;
                IntPtr userPtr = IntPtr.Zero;
                IntPtr domainPtr = IntPtr.Zero;
                Int32 sessionCount = 0;
                // A nonzero result means SessionInfoPtr and sessionCount were filled. The array is
                // then released once, after the loop has read every entry.
                Int32 retval = WTSEnumerateSessions(server, 0, 1, ref SessionInfoPtr, ref sessionCount);
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                // The pointer is held in a 64-bit value, so the stride arithmetic below keeps the
                // whole address in a 32- or a 64-bit process.
                Int64 current = (Int64)SessionInfoPtr;
                uint bytes = 0;
                String userName = String.Empty;
                String domainName = String.Empty;
                if (retval != 0)
                {
                    for (int i = 0; i < sessionCount; i++)
                    {
                        String LoggedInUser = null;
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        // Moves to the next entry. In a 64-bit process, entry i starts at the base
                        // plus i times 24, so the third entry is at the base plus 48.
                        current += dataSize;
                        if (WTSQuerySessionInformation(
                         server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out userPtr, out bytes))
                        {
                            if (userPtr != IntPtr.Zero)
                            {
                                userName = Marshal.PtrToStringAnsi(userPtr);
                                // The name is copied into a managed string before its buffer is
                                // freed.
                                WTSFreeMemory(userPtr);
                            }

                            if (WTSQuerySessionInformation(
                            server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out bytes))
                            {
                                if (domainPtr != IntPtr.Zero)
                                {
                                    domainName = Marshal.PtrToStringAnsi(domainPtr);
                                    WTSFreeMemory(domainPtr);
                                }
                            }

                            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(domainName))
                            {
                                LoggedInUser = (domainName + "\\" + userName);
                                Users.Add(LoggedInUser);
                            }
                            else if (string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(userName))
                                Users.Add(userName);
                        }
                    }
                    WTSFreeMemory(SessionInfoPtr);
                }

                return Users;
            }
            finally
            {
                CloseServer(server);
            }
        }

        /// <summary>
        /// Returns false when the list is empty, including when collection is disabled.
        /// </summary>
        public bool IsUserLoggedIn(String ServerName)
        {

            if (ListUsers(ServerName).Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first name in enumeration order. It returns an empty string when there is no
        /// user, when collection is disabled, or when ListUsers throws.
        /// </summary>
        public String GetLoggedInUser(string hostname)
        {
            // fetch users
            string username = String.Empty;

            try
            {
                List<String> users = null;
                if ((users = ListUsers(hostname)).Count > 0)
                {
                    username = users[0];
                }
            }
            catch
            {
                username = String.Empty;
            }
            return username;
        }
    }
}
