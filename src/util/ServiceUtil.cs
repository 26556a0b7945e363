using System;
using System.Management;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Service checks through WMI's Win32_Service.
    /// </summary>
    public static class ServiceUtil
    {
        public static bool ServiceExists(string serviceName)
        {
            return GetState(serviceName) != null;
        }

        public static bool IsRunning(string serviceName)
        {
            // The comparison ignores case, so "running" also counts as running.
            return "Running".Equals(GetState(serviceName), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The service's State, or null when there is no such service.
        /// </summary>
        private static string GetState(string serviceName)
        {
            WQLCommand command = new WQLCommand(new WMIConnection());
            command.WQLQuery = new SelectQuery("Win32_Service", "Name='" + serviceName + "'", new string[] { "Name", "State" }).QueryString;
            // Only the first matching service is read.
            foreach (ManagementObject service in command.ExecuteWQL())
            {
                object state = service.Properties["State"].Value;
                // A service with no State gives "", so it still counts as existing but not
                // running.
                return state == null ? "" : state.ToString();
            }
            return null;
        }
    }
}
