using System;
using System.Diagnostics;

namespace dradaria.agent.framework.WindowsUpdate
{
    public enum WindowsUpdateClient
    {
        /// <summary>
        /// A detection pass: wuauclt.exe /detectnow.
        /// </summary>
        Quick
    }

    /// <summary>
    /// Requests to the Windows Update client. A request that fails is logged, never thrown.
    /// </summary>
    public class WindowsUpdate
    {
        private static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.REGULAR);
        private static readonly WindowsUpdate _Instance = new WindowsUpdate();

        public static WindowsUpdate Instance { get { return _Instance; } }

        public void Updates(WindowsUpdateClient client, bool waitForExit)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("wuauclt.exe", "/detectnow");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (Process process = Process.Start(startInfo))
                {
                    if (waitForExit)
                    {
                        process.WaitForExit();
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Updates: {0} requested from the Windows Update client", client);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Updates: {0} request to the Windows Update client failed: {1}", client, e.Message);
                }
            }
        }
    }
}
