/*
 * Checks one full scan of the sample machine, shared by all FullScanTests tests through xUnit's
 * class fixture. FullScan runs DoFullScan once in its constructor and keeps the returned asset,
 * the error message and the two probed ports. Tests read tables from Asset.cimData through Rows
 * and compare flattened values. FullScan.Task builds the DTORequest the scan takes, and
 * BackupTests uses it too. The last test runs a scan of its own with a wrong SNMP community.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace LocalAssetScanner.Tests
{
    /// <summary>
    /// One full scan of the sample machine, its registry written, with the SNMP probe on (snmpd on
    /// 127.0.0.1:1161) and the port probe asked for one listening and one closed port.
    /// </summary>
    public class FullScan
    {
        /// <summary>
        /// Set once in the constructor; every FullScanTests test reads this same result, so no test
        /// may change it.
        /// </summary>
        public readonly T_AssetData Asset;
        public readonly string ErrorMessage;
        public readonly int OpenPort;
        public readonly int ClosedPort;

        public FullScan()
        {
            Machine.UseSample();
            // Removes an update log left by an earlier run, so the test that waits for the file
            // sees only what this scan wrote.
            File.Delete(Path.Combine(Machine.Temp, "wuauclt.log"));
            // Port 0 lets the system pick a free port for each listener. The second listener is
            // stopped right after its port is read, so nothing listens there and the probe should
            // report it closed.
            TcpListener open = new TcpListener(IPAddress.Loopback, 0);
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            closed.Start();
            OpenPort = ((IPEndPoint)open.LocalEndpoint).Port;
            ClosedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // The registry keys exist only while the scan runs; disposing the Registry deletes
            // them afterwards.
            using (new Machine.Registry())
            {
                Asset = NALocalAssetScanner.Instance.DoFullScan(Task("SNMP", "true", "SNMPPORT", "1161", "PORTPROBE", "true", "PORTPROBEPORTS", OpenPort + "," + ClosedPort), out ErrorMessage);
            }
            // The open listener stays up until the scan has returned, so its port answers during
            // the probe.
            open.Stop();
        }

        /// <summary>
        /// Task parameters as the agent hands them on: name, value pairs under ASSET_DISCO_PROPERTY.
        /// </summary>
        public static DTORequest Task(params string[] nameAndValue)
        {
            Hashtable config = new Hashtable();
            // Pairs are read two at a time. An odd number of arguments makes nameAndValue[i + 1]
            // run past the end and throw IndexOutOfRangeException, and a repeated name keeps its
            // last value.
            for (int i = 0; i < nameAndValue.Length; i += 2)
            {
                config[nameAndValue[i]] = nameAndValue[i + 1];
            }
            Hashtable parameters = new Hashtable();
            parameters[Keys.ASSET_DISCO_PROPERTY] = config;
            return new DTORequest(parameters);
        }

        public List<Dictionary<string, string>> Rows(string table)
        {
            // Null when the scan produced no table of that name, as Machine.Rows returns.
            return Machine.Rows(Asset.cimData, table);
        }
    }

    public class FullScanTests : IClassFixture<FullScan>
    {
        private readonly FullScan scan;

        public FullScanTests(FullScan scan)
        {
            this.scan = scan;
        }

        [Fact]
        public void DoFullScan_ReportsWmiRegistryQstUpdateRequestAndProbes()
        {
            // A clean scan leaves the out parameter null, not empty.
            Assert.Null(scan.ErrorMessage);
            Assert.Equal("1", scan.Rows("ComputerSystem")[0]["qstenabled"]);
            Dictionary<string, string> os = scan.Rows("OperatingSystem")[0];
            Assert.Equal("Volume License - Partial Key: T83GX", os["LicenseKey"]);
            Assert.Equal("VOLUME", os["LicenseType"]);
            Assert.Equal("2026-12-13 11:53:20.000", os["LastBootUpTime"]);
            Assert.Equal("400", os["TimeSystemUp"]);
            // The update request is not waited for: give the client stand-in time to record it.
            string updateLog = Path.Combine(Machine.Temp, "wuauclt.log");
            // SpinUntil gives up after 5000 ms without throwing; if the file never appears,
            // ReadAllText below fails instead.
            SpinWait.SpinUntil(() => File.Exists(updateLog), 5000);
            Assert.Contains("/detectnow", File.ReadAllText(updateLog));
            Assert.Equal("ASSET-PC01", scan.Rows("snmp_system")[0]["sysName"]);
            Assert.Equal("1.3.6.1.4.1.8072.3.2.10", scan.Rows("snmp_system")[0]["sysObjectID"]);
            // The open port comes first because the ports were listed in that order in
            // PORTPROBEPORTS.
            Assert.Equal(new[] { scan.OpenPort + ":open", scan.ClosedPort + ":closed" }, scan.Rows("port_probe").ConvertAll(p => p["Port"] + ":" + p["Status"]));
            Assert.Equal("alice", scan.Rows("lastloggedinuser")[0]["username"]);
            Assert.Equal(new[] { "Contoso Graphics 630" }, scan.Rows("VideoController").ConvertAll(v => v["Name"]));
            Assert.Equal(new[] { "Z:" }, scan.Rows("MappedDrive").ConvertAll(d => d["DriveName"]));
            Assert.Equal(new[] { "C:\\pagefile.sys" }, scan.Rows("PageFile").ConvertAll(p => p["FileName"]));
            Assert.Single(scan.Rows("wsus_server"));
        }

        [Fact]
        public void UninstallEntries_AreCleanedMergedAndGivenOfficeKeys()
        {
            List<Dictionary<string, string>> apps = scan.Rows("Application");
            // Five uninstall entries give three names. The update entry and the entry with a
            // ParentDisplayName are dropped, the two twins under the 64-bit and 32-bit roots
            // become one, and the comma in the last name is replaced by a space, leaving two
            // spaces.
            Assert.Equal(new[] { "Microsoft Office Professional Plus 2010", "7-Zip 23.01 (x64)", "Adobe Acrobat  Reader" }, apps.ConvertAll(a => a["DisplayName"]));
            // Key, license type and product ID come from the Registration values the registry
            // fixture writes, not from the uninstall entry.
            Assert.Equal("BBBBB-BBBBB-BBBBB-BBBBB-BBBBC", apps[0]["LicenseKey"]);
            Assert.Equal("VOLUME", apps[0]["LicenseType"]);
            Assert.Equal("82503-234-0000106-12345", apps[0]["ProductId"]);
            // A yyyyMMdd InstallDate from the entry comes back as a date with a zero time and
            // milliseconds.
            Assert.Equal("2024-01-20 00:00:00.000", apps[0]["InstallationDate"]);
            // The 64-bit entry lacks publisher and date; its 32-bit twin fills them in.
            Assert.Equal("Igor Pavlov", apps[1]["Publisher"]);
            Assert.Equal("2023-03-01 00:00:00.000", apps[1]["InstallationDate"]);
            // The third entry's date is written with dashes instead of yyyyMMdd, and it comes back
            // null.
            Assert.Null(apps[2]["InstallationDate"]);
        }

        [Fact]
        public void ServicesAndBatteries_FollowTheirRules()
        {
            // Services are compared by quoted executable name, in the order the scan reports them.
            Assert.Equal(new[] { "\"spoolsv.exe\"", "\"svchost.exe\"", "\"dsclient.exe\"", "\"inetinfo.exe\"", "\"WsusService.exe\"" },
                scan.Rows("CIMService").ConvertAll(s => s["ExecutableName"]));
            List<Dictionary<string, string>> batteries = scan.Rows("Battery");
            Assert.Equal(new[] { "1234Contoso:Internal Battery:Internal", "5678Spare:Portable Battery:Bay 2" },
                batteries.ConvertAll(b => b["BatteryDeviceID"] + ":" + b["Description"] + ":" + b["Location"]));
        }

        [Fact]
        public void SnmpProbe_WithAWrongCommunityReportsNoAnswer()
        {
            string error;
            using (new Machine.Registry())
            {
                // The registry is written again because the fixture's keys were deleted when its
                // scan ended. The port probe is not enabled in this task.
                T_AssetData asset = NALocalAssetScanner.Instance.DoFullScan(FullScan.Task("SNMP", "true", "SNMPPORT", "1161", "SNMPCOMMUNITY", "wrong"), out error);
                // When the agent gives no answer the table is left out entirely, so Rows returns
                // null rather than an empty list.
                Assert.Null(Machine.Rows(asset.cimData, "snmp_system"));
                Assert.Null(Machine.Rows(asset.cimData, "port_probe"));
            }
            Assert.StartsWith("SNMP: No answer from the SNMP agent on port 1161", error);
        }
    }
}
