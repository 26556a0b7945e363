using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Reads the system group (sysDescr, sysObjectID, sysName) from this machine's SNMP agent with
    /// an SNMP v2c GET, community and port from the task.
    /// </summary>
    public class NALADSnmpProbe : BaseAssetCollector
    {
        private static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.LOCALASSETSCANNER);
        private const int TimeoutMilliseconds = 2000;
        private static readonly string[] FIELDS = new string[] { "sysDescr", "sysObjectID", "sysName" };
        private static readonly string[] KEYS = new string[] { "sysName" };
        private static readonly string[] OIDS = new string[] { "1.3.6.1.2.1.1.1.0", "1.3.6.1.2.1.1.2.0", "1.3.6.1.2.1.1.5.0" };
        private const byte SEQUENCE = 0x30, INTEGER = 0x02, OCTET_STRING = 0x04, NULL = 0x05, OID = 0x06, GET_REQUEST = 0xA0;
        private readonly DTORequest _TaskParams;

        private NALADSnmpProbe(DTORequest taskParameters)
            : base(AssetDiscoFactory.AssetCollectorType.Snmp)
        {
            _TaskParams = taskParameters;
        }

        public override T_CimHolder GetAssetDiscoData()
        {
            T_CimHolder holder = new T_CimHolder(new T_CimData[0]);
            Hashtable config = _TaskParams == null ? null : _TaskParams.GetDiscoProperties(Keys.ASSET_DISCO_SNMP);
            if (config == null)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("SnmpProbe: Did not receive {0} parameter OR {0} is FALSE.", Keys.ASSET_DISCO_SNMP);
                }
                return holder;
            }
            try
            {
                string community = config.Contains(Keys.SNMP_COMMUNITY) ? config[Keys.SNMP_COMMUNITY].ToString() : "public";
                int port = config.Contains(Keys.SNMP_PORT) ? int.Parse(config[Keys.SNMP_PORT].ToString()) : 161;
                string[] values = Get(community, port);
                Dictionary<string, string> system = new Dictionary<string, string>();
                for (int i = 0; i < FIELDS.Length; i++)
                {
                    CimHelper.AddDataValue(system, FIELDS[i], values[i]);
                }
                List<T_CimData> tables = new List<T_CimData>();
                CimHelper.AddCimDataTable(tables, "snmp_system", FIELDS, KEYS, system);
                holder.CimDataArray = tables.ToArray();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("SnmpProbe: {0}", e);
                }
                holder.ErrorMessage = "SNMP: " + e.Message;
            }
            return holder;
        }

        /// <summary>
        /// One GetRequest for all OIDS; the values come back in the same order.
        /// </summary>
        private static string[] Get(string community, int port)
        {
            int requestId = new Random().Next(1, int.MaxValue);
            MemoryStream bindings = new MemoryStream();
            foreach (string oid in OIDS)
            {
                Write(bindings, SEQUENCE, Concat(Encode(OID, EncodeOid(oid)), Encode(NULL, new byte[0])));
            }
            byte[] pdu = Concat(Encode(INTEGER, EncodeInteger(requestId)), Encode(INTEGER, EncodeInteger(0)), Encode(INTEGER, EncodeInteger(0)), Encode(SEQUENCE, bindings.ToArray()));
            byte[] request = Encode(SEQUENCE, Concat(Encode(INTEGER, EncodeInteger(1)), Encode(OCTET_STRING, Encoding.ASCII.GetBytes(community)), Encode(GET_REQUEST, pdu)));

            byte[] response;
            using (UdpClient client = new UdpClient())
            {
                client.Client.ReceiveTimeout = TimeoutMilliseconds;
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, port));
                IPEndPoint from = null;
                try
                {
                    response = client.Receive(ref from);
                }
                catch (SocketException)
                {
                    throw new IOException(String.Format("No answer from the SNMP agent on port {0}: wrong community, or no agent there.", port));
                }
            }

            int pos = 0;
            byte tag;
            byte[] message = Read(response, ref pos, out tag);
            pos = 0;
            Read(message, ref pos, out tag);
            Read(message, ref pos, out tag);
            byte[] answer = Read(message, ref pos, out tag);
            pos = 0;
            int answerId = DecodeInteger(Read(answer, ref pos, out tag));
            int errorStatus = DecodeInteger(Read(answer, ref pos, out tag));
            Read(answer, ref pos, out tag);
            byte[] answerBindings = Read(answer, ref pos, out tag);
            if (answerId != requestId || errorStatus != 0)
            {
                throw new IOException(String.Format("SNMP agent answered request {0} with error status {1}.", answerId, errorStatus));
            }
            List<string> values = new List<string>();
            pos = 0;
            while (pos < answerBindings.Length)
            {
                byte[] binding = Read(answerBindings, ref pos, out tag);
                int bindingPos = 0;
                Read(binding, ref bindingPos, out tag);
                byte[] value = Read(binding, ref bindingPos, out tag);
                values.Add(Decode(tag, value));
            }
            return values.ToArray();
        }

        private static string Decode(byte tag, byte[] value)
        {
            switch (tag)
            {
                case OCTET_STRING:
                    return Encoding.UTF8.GetString(value);
                case OID:
                    return DecodeOid(value);
                case INTEGER:
                    return DecodeInteger(value).ToString();
                default:
                    // noSuchObject, noSuchInstance and types the system group does not use.
                    return null;
            }
        }

        private static byte[] Encode(byte tag, byte[] value)
        {
            MemoryStream stream = new MemoryStream();
            Write(stream, tag, value);
            return stream.ToArray();
        }

        private static void Write(MemoryStream stream, byte tag, byte[] value)
        {
            stream.WriteByte(tag);
            if (value.Length < 0x80)
            {
                stream.WriteByte((byte)value.Length);
            }
            else
            {
                stream.WriteByte(0x82);
                stream.WriteByte((byte)(value.Length >> 8));
                stream.WriteByte((byte)value.Length);
            }
            stream.Write(value, 0, value.Length);
        }

        private static byte[] Read(byte[] data, ref int pos, out byte tag)
        {
            tag = data[pos++];
            int length = data[pos++];
            if (length > 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            byte[] value = new byte[length];
            Array.Copy(data, pos, value, 0, length);
            pos += length;
            return value;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream stream = new MemoryStream();
            foreach (byte[] part in parts)
            {
                stream.Write(part, 0, part.Length);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Big-endian two's complement in as few bytes as hold the value.
        /// </summary>
        private static byte[] EncodeInteger(int value)
        {
            List<byte> bytes = new List<byte>(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
            {
                bytes.RemoveAt(0);
            }
            return bytes.ToArray();
        }

        private static int DecodeInteger(byte[] value)
        {
            int result = (value.Length > 0 && value[0] >= 0x80) ? -1 : 0;
            foreach (byte b in value)
            {
                result = (result << 8) | b;
            }
            return result;
        }

        /// <summary>
        /// The first two arcs share one byte (40 * first + second); each arc is written in base 128,
        /// high bit set on all but its last byte.
        /// </summary>
        private static byte[] EncodeOid(string oid)
        {
            string[] arcs = oid.Split('.');
            List<byte> bytes = new List<byte>();
            bytes.Add((byte)(40 * int.Parse(arcs[0]) + int.Parse(arcs[1])));
            for (int i = 2; i < arcs.Length; i++)
            {
                uint arc = uint.Parse(arcs[i]);
                List<byte> arcBytes = new List<byte>();
                arcBytes.Insert(0, (byte)(arc & 0x7F));
                while ((arc >>= 7) > 0)
                {
                    arcBytes.Insert(0, (byte)(0x80 | (arc & 0x7F)));
                }
                bytes.AddRange(arcBytes);
            }
            return bytes.ToArray();
        }

        private static string DecodeOid(byte[] value)
        {
            StringBuilder oid = new StringBuilder();
            oid.Append(value[0] / 40).Append('.').Append(value[0] % 40);
            uint arc = 0;
            for (int i = 1; i < value.Length; i++)
            {
                arc = (arc << 7) | (uint)(value[i] & 0x7F);
                if ((value[i] & 0x80) == 0)
                {
                    oid.Append('.').Append(arc);
                    arc = 0;
                }
            }
            return oid.ToString();
        }

        public class SnmpProbeBuilder : IAssetCollectorBuilder
        {
            private readonly IDTORequestProvider _RequestProvider;

            public SnmpProbeBuilder(IDTORequestProvider requestProvider)
            {
                _RequestProvider = requestProvider;
            }

            public AssetDiscoFactory.AssetCollectorType CollectorType
            {
                get { return AssetDiscoFactory.AssetCollectorType.Snmp; }
            }

            public IAssetCollector BuildAssetCollector()
            {
                return new NALADSnmpProbe(_RequestProvider.RequestDTO);
            }
        }
    }
}
