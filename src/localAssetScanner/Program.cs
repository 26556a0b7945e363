using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// The start: runs one scanner job, as the agent does, and prints the asset data it returns.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: LocalAssetScanner.exe initial | full [task-parameter-file] | simple [startup] | backup task-parameter-file | wsus";

        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
            string job = args.Length > 0 ? args[0] : "";
            // The task parameters of a file's key=value lines, as the agent hands them on: the
            // discovery settings sit under Keys.ASSET_DISCO_PROPERTY.
            Hashtable taskParameters = new Hashtable();
            taskParameters[Keys.ASSET_DISCO_PROPERTY] = new Hashtable(args.Length > 1 ? Utility.ReadSettings(args[1]) : new Dictionary<string, string>());
            DTORequest request = new DTORequest(taskParameters);
            // The scanner registers the collector builders with the factory when it is first used.
            NALocalAssetScanner scanner = NALocalAssetScanner.Instance;
            T_AssetData assetData;
            string error = null;
            switch (job)
            {
                case "initial":
                    assetData = scanner.InitialCheck();
                    break;
                case "full":
                    assetData = scanner.DoFullScan(request, out error);
                    break;
                case "simple":
                    bool sendResponse;
                    assetData = scanner.DoSimpleScan(request, out sendResponse, args.Length > 1 && args[1] == "startup");
                    Console.WriteLine("sendResponse: " + sendResponse);
                    break;
                case "backup":
                    scanner.DoFullScan(request, out error);
                    assetData = Collect(AssetDiscoFactory.AssetCollectorType.Backup, ref error);
                    break;
                case "wsus":
                    assetData = Collect(AssetDiscoFactory.AssetCollectorType.Wsus, ref error);
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            if (assetData == null)
            {
                Console.WriteLine("No asset data.");
            }
            foreach (string line in CimHelper.OutputAssetData(assetData))
            {
                Console.WriteLine(line);
            }
            if (!String.IsNullOrEmpty(error))
            {
                Console.WriteLine("ErrorMessage: " + error);
            }
            return 0;
        }

        /// <summary>
        /// The data of the factory's collector of that type, its error text replacing error.
        /// </summary>
        private static T_AssetData Collect(AssetDiscoFactory.AssetCollectorType type, ref string error)
        {
            foreach (IAssetCollector collector in AssetDiscoFactory.Instance.GetAssetCollectors(new AssetDiscoFactory.AssetCollectorType[] { type }))
            {
                T_CimHolder holder = collector.GetAssetDiscoData();
                error = holder.ErrorMessage;
                return CimHelper.CreateLocalAssetData(holder.CimDataArray, null);
            }
            return null;
        }
    }
}
