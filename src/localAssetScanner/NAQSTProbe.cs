using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.localAssetScanner
{
    /*
    * Overall status and the status of each group of monitors and response units
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_SUBSYSTEM_STATUS
    {
        public byte OverallStatus;              //ok, events, warning or error
        public byte TempMonitorStatus;
        public byte FanMonitorStatus;
        public byte VoltMonitorStatus;
        public byte FanControlStatus;
        public byte TempResponseStatus;
        public byte MemoryMonitorStatus;        //Memory subsystem monitors in the IOH
    }

    /*
    * Lock status of the subsystems, one bit each, in a group of 8
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_LOCK_MASK
    {
        public byte LockMask;
    }

    /*
    * Changes in the configuration since it was last read, one bit per subsystem group
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_CONFIG_STATUS
    {
        public byte ConfigChanged;
    }

    /// <summary>
    /// Asks the QST (Quiet System Technology) controller for its subsystem status through the QST
    /// SDK's command function.
    /// </summary>
    public class NAQSTProbe
    {
        private static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.LOCALASSETSCANNER);

        [DllImport("QstInst.dll")]
        private static extern bool QstCommand(ref QST_GENERIC_CMD command, UIntPtr commandSize, out QST_GET_SUBSYSTEM_STATUS_RSP response, UIntPtr responseSize);

        /// <summary>
        /// True only when the controller accepts the status command.
        /// </summary>
        public bool AssetScan()
        {
            QST_GENERIC_CMD command = new QST_GENERIC_CMD();
            command.Header.Command = SubsystemCommandCodes.QST_GET_SUBSYSTEM_STATUS;
            command.Header.CommandLength = (ushort)Marshal.SizeOf(typeof(QST_GENERIC_CMD));
            command.Header.ResponseLength = (ushort)Marshal.SizeOf(typeof(QST_GET_SUBSYSTEM_STATUS_RSP));
            QST_GET_SUBSYSTEM_STATUS_RSP response;
            bool sent = QstCommand(ref command, (UIntPtr)command.Header.CommandLength, out response, (UIntPtr)command.Header.ResponseLength);
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("AssetScan: QST status command sent {0}, status {1}", sent, response.Status);
            }
            return sent && response.Status == SubsystemCommandCodes.QST_CMD_SUCCESSFUL;
        }
    }
}
