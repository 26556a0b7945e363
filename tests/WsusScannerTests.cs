/*
 * Checks the Wsus collector against the sample catalogue, with the registry fixture supplying the
 * server's setup key. A normal run reports the server, its products, classifications and
 * languages. A stopped service leaves four tables, each with a single all-null record. An
 * unsupported version yields only the server row. The first test also calls WsusScanner's private
 * Main through reflection from inside Temp and reads the log it writes there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;
using Microsoft.Win32;
using Xunit;

namespace LocalAssetScanner.Tests
{
    public class WsusScannerTests : IDisposable
    {
        private readonly Machine.Registry registry;

        public WsusScannerTests()
        {
            Machine.UseSample();
            registry = new Machine.Registry();
        }

        public void Dispose()
        {
            registry.Dispose();
        }

        /// <summary>
        /// The Wsus collector as DoFullScan gets it from the factory.
        /// </summary>
        private static T_CimData[] Collect()
        {
            Assert.NotNull(NALocalAssetScanner.Instance);
            IAssetCollector collector = AssetDiscoFactory.Instance.GetAssetCollectors(new[] { AssetDiscoFactory.AssetCollectorType.Wsus })[0];
            return collector.GetAssetDiscoData().CimDataArray;
        }

        [Fact]
        public void WsusCollector_ReportsTheServerAndItsCatalogueOncePerScan()
        {
            // Two runs in a row must give the same tables, so nothing from the first run is
            // reported twice.
            for (int scan = 0; scan < 2; scan++)
            {
                T_CimData[] tables = Collect();
                Dictionary<string, string> server = Assert.Single(Machine.Rows(tables, "wsus_server"));
                // Port and version come from the setup key the registry fixture writes.
                Assert.Equal("http://127.0.0.1|8530|3.2.7600.251|1", server["URL"] + "|" + server["Port"] + "|" + server["Version"] + "|" + server["versionsupportedbyagent"]);
                List<Dictionary<string, string>> products = Machine.Rows(tables, "wsus_server_product");
                Assert.Equal(7, products.Count);
                // Products with a null ParentProductID are the top-level ones.
                Assert.Equal(new[] { "Microsoft Corporation", "Contoso Software" }, products.FindAll(p => p["ParentProductID"] == null).ConvertAll(p => p["ProductName"]));
                Assert.Equal("6964aab4-c5b5-43bd-a17d-ffb4346a8e1d", products.Find(p => p["ProductName"] == "Windows 10")["ParentProductID"]);
                Assert.Equal(new[] { "Critical Updates", "Security Updates" }, Machine.Rows(tables, "wsus_server_classification").ConvertAll(c => c["ClassificationTitle"]));
                Assert.Equal(new[] { "en", "de", "zh-TW" }, Machine.Rows(tables, "wsus_server_language").ConvertAll(l => l["LanguageISO"]));
            }

            string workingFolder = Environment.CurrentDirectory;
            try
            {
                // Main writes WsusDiscoveryDebug.log into the working folder, so the folder is
                // switched to Temp and restored in finally even if Main throws.
                Environment.CurrentDirectory = Machine.Temp;
                // Main is private and static, so it is found with the NonPublic and Static flags
                // and invoked with no target and no arguments.
                typeof(WsusScanner).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
            }
            // Assert.Contains on the array of lines matches whole lines exactly.
            string[] harnessLog = File.ReadAllLines(Path.Combine(Machine.Temp, "WsusDiscoveryDebug.log"));
            Assert.Contains("versionsupportedbyagent = 1", harnessLog);
            Assert.Contains("LanguageID = de, LanguageName = German", harnessLog);
            Assert.Contains("ParentID = 477b856e-65c4-4473-b621-a8b230bb70d9, ProductID = 84f5f325-30d7-41c4-81d1-87a0e6535b66, Productname = Office 2010", harnessLog);
        }

        [Fact]
        public void WsusCollector_SendsTheFourTablesEmptyWhenAServiceIsStopped()
        {
            // Every service whose StartName is NetworkService and whose State is Running is shown
            // as Stopped in the copy.
            Machine.UseEdited("WMI_REPOSITORY", "wmi-repository.xml", "NetworkService</StartName><State>Running", "NetworkService</StartName><State>Stopped");

            T_CimData[] tables = Collect();

            Assert.Equal(new[] { "wsus_server", "wsus_server_product", "wsus_server_classification", "wsus_server_language" }, Array.ConvertAll(tables, t => t.tableName));
            // Each table holds exactly one record, and every field of that record is null.
            Assert.All(tables, t => Assert.All(Assert.Single(t.cimRecords), Assert.Null));
        }

        [Fact]
        public void WsusCollector_SendsOnlyTheServerRowForAnUnsupportedVersion()
        {
            // Overwrites the fixture's version string; Dispose removes it along with the rest of
            // the subtree.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Update Services\Server\Setup").SetValue("VersionString", "6.2.9200.22167");

            T_CimData[] tables = Collect();

            Assert.Equal("0", Assert.Single(Machine.Rows(tables, "wsus_server"))["versionsupportedbyagent"]);
            // Only the server table is returned, with versionsupportedbyagent set to 0.
            Assert.Single(tables);
        }
    }
}
