using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.util.NAPortProbe
{
    public class NAPortProbeBuilder : IAssetCollectorBuilder
    {
        private readonly IDTORequestProvider _RequestProvider;

        public NAPortProbeBuilder(IDTORequestProvider requestProvider)
        {
            _RequestProvider = requestProvider;
        }

        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get { return AssetDiscoFactory.AssetCollectorType.PortProbe; }
        }

        public IAssetCollector BuildAssetCollector()
        {
            // RequestDTO is read when the collector is built, so each collector keeps the request
            // current at that moment.
            return new NAPortProbeCollector(_RequestProvider.RequestDTO);
        }
    }

    /// <summary>
    /// Tries a TCP connection to each port listed in the task on this machine: one row per port.
    /// </summary>
    public class NAPortProbeCollector : BaseAssetCollector
    {
        private static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.LOCALASSETSCANNER);
        private const int ConnectTimeoutMilliseconds = 2000;
        private static readonly string[] FIELDS = new string[] { "Port", "Protocol", "Status" };
        private static readonly string[] KEYS = new string[] { "Port", "Protocol" };
        private readonly DTORequest _TaskParams;

        internal NAPortProbeCollector(DTORequest taskParameters)
            : base(AssetDiscoFactory.AssetCollectorType.PortProbe)
        {
            _TaskParams = taskParameters;
        }

        public override T_CimHolder GetAssetDiscoData()
        {
            // The holder starts with zero tables, so a skipped probe still yields an empty array
            // rather than null.
            T_CimHolder holder = new T_CimHolder(new T_CimData[0]);
            // A missing task and missing port-probe properties both return the empty holder with
            // no error message.
            Hashtable config = _TaskParams == null ? null : _TaskParams.GetDiscoProperties(Keys.ASSET_DISCO_PORT_PROBE);
            if (config == null)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("PortProbe: Did not receive {0} parameter OR {0} is FALSE.", Keys.ASSET_DISCO_PORT_PROBE);
                }
                return holder;
            }
            try
            {
                List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
                // Empty entries are dropped, so "80,,443" gives two rows. A non-numeric entry
                // makes int.Parse throw, which is caught below, and then no table is returned at
                // all.
                foreach (string port in Utility.ExtractParameter(config, Keys.PORT_PROBE_PORTS).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Dictionary<string, string> row = new Dictionary<string, string>();
                    CimHelper.AddDataValue(row, "Port", port.Trim());
                    CimHelper.AddDataValue(row, "Protocol", "TCP");
                    // Ports are probed one after another, and each port that does not answer can
                    // take up to the full two-second timeout.
                    CimHelper.AddDataValue(row, "Status", IsOpen(int.Parse(port)) ? "open" : "closed");
                    rows.Add(row);
                }
                List<T_CimData> tables = new List<T_CimData>();
                CimHelper.AddCimDataTable(tables, "port_probe", FIELDS, KEYS, rows.ToArray());
                holder.CimDataArray = tables.ToArray();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("PortProbe: {0}", e);
                }
                // Only the message goes into the delivered error text; the full exception is
                // logged above.
                holder.ErrorMessage = "PortProbe: " + e.Message;
            }
            return holder;
        }

        private static bool IsOpen(int port)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    // Wait returns false on a timeout, which counts as closed. A refused
                    // connection faults the task, so Wait throws AggregateException. The using
                    // block disposes the client, ending a pending connect.
                    return client.ConnectAsync(IPAddress.Loopback, port).Wait(ConnectTimeoutMilliseconds);
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
