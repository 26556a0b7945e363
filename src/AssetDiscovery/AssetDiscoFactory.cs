using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Process-wide registry of collector builders, one per collector type. A type asked for
    /// without a registered builder gives no collector.
    /// </summary>
    public class AssetDiscoFactory
    {
        public enum AssetCollectorType
        {
            ASB,
            Snmp,
            PortProbe,
            Wsus,
            Liebert,
            Backup,
            BACKUP = Backup
        }

        private static readonly AssetDiscoFactory _Instance = new AssetDiscoFactory();
        private readonly Dictionary<AssetCollectorType, IAssetCollectorBuilder> _Builders = new Dictionary<AssetCollectorType, IAssetCollectorBuilder>();

        public static AssetDiscoFactory Instance { get { return _Instance; } }

        public void RegisterAssetCollectorBuilder(IAssetCollectorBuilder builder)
        {
            lock (_Builders)
            {
                _Builders[builder.CollectorType] = builder;
            }
        }

        public List<IAssetCollector> GetAssetCollectors(AssetCollectorType[] types)
        {
            List<IAssetCollector> collectors = new List<IAssetCollector>();
            lock (_Builders)
            {
                foreach (AssetCollectorType type in types)
                {
                    IAssetCollectorBuilder builder;
                    if (_Builders.TryGetValue(type, out builder))
                    {
                        collectors.Add(builder.BuildAssetCollector());
                    }
                }
            }
            return collectors;
        }
    }

    public interface IAssetCollector
    {
        AssetDiscoFactory.AssetCollectorType CollectorType { get; }
        T_CimHolder GetAssetDiscoData();
    }

    public interface IAssetCollectorBuilder
    {
        AssetDiscoFactory.AssetCollectorType CollectorType { get; }
        IAssetCollector BuildAssetCollector();
    }

    public abstract class BaseAssetCollector : IAssetCollector
    {
        private readonly AssetDiscoFactory.AssetCollectorType _CollectorType;

        protected BaseAssetCollector(AssetDiscoFactory.AssetCollectorType collectorType)
        {
            _CollectorType = collectorType;
        }

        public AssetDiscoFactory.AssetCollectorType CollectorType { get { return _CollectorType; } }

        public abstract T_CimHolder GetAssetDiscoData();
    }

    /// <summary>
    /// What one collector returns: its tables and the error text of anything that failed.
    /// </summary>
    public class T_CimHolder
    {
        public T_CimData[] CimDataArray;
        public string ErrorMessage;

        public T_CimHolder()
        {
        }

        public T_CimHolder(T_CimData[] cimDataArray)
        {
            CimDataArray = cimDataArray;
        }
    }

    /// <summary>
    /// The parameters of one task, as the agent received them.
    /// </summary>
    public class DTORequest
    {
        private readonly Hashtable _TaskParameters;

        public DTORequest(Hashtable taskParameters)
        {
            _TaskParameters = taskParameters;
        }

        public Hashtable getTaskParameter()
        {
            return _TaskParameters;
        }

        /// <summary>
        /// The discovery settings under Keys.ASSET_DISCO_PROPERTY when the task turns switchKey
        /// on, otherwise null.
        /// </summary>
        public Hashtable GetDiscoProperties(string switchKey)
        {
            Hashtable config = _TaskParameters == null ? null : _TaskParameters[Keys.ASSET_DISCO_PROPERTY] as Hashtable;
            bool on;
            return config != null && config.Contains(switchKey) && bool.TryParse(config[switchKey].ToString(), out on) && on ? config : null;
        }
    }

    public interface IDTORequestProvider
    {
        DTORequest RequestDTO { get; }
    }
}
