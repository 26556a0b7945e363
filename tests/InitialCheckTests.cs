/*
 * Checks InitialCheck against the sample WMI repository. One test reads the machine tables it
 * returns; the other points WMI_REPOSITORY at a file that does not exist and expects null rather
 * than an empty asset. Both tests start from UseSample, which resets the variable the second test
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace LocalAssetScanner.Tests
{
    public class InitialCheckTests
    {
        [Fact]
        public void InitialCheck_ReportsTheMachineFromWmi()
        {
            Machine.UseSample();
            T_AssetData asset = NALocalAssetScanner.Instance.InitialCheck();

            Dictionary<string, string> system = Machine.Rows(asset.cimData, "ComputerSystem")[0];
            // The larger of the WMI module sum (16 GiB) and GlobalMemoryStatusEx's total, in bytes.
            ulong hostBytes = ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value) * 1024;
            Assert.Equal(Math.Max(hostBytes, 17179869184UL).ToString(), system["TotalPhysicalMemory"]);
            Assert.Equal("2", system["PopulatedMemory_Slots"]);
            Assert.Equal("4", system["TotalMemory_Slots"]);
            Assert.Equal("34124D56-7856-BC9A-DEF0-123456789ABC", system["UUID"]);
            Assert.Equal("0", system["qstenabled"]);
            Assert.Equal("Microsoft Windows 10 Pro", Machine.Rows(asset.cimData, "OperatingSystem")[0]["ReportedOS"]);
            Assert.Single(Machine.Rows(asset.cimData, "NetworkAdapter"));
            List<Dictionary<string, string>> addresses = Machine.Rows(asset.cimData, "NetworkAdapterConfiguration");
            Assert.Equal("127.0.0.1", Assert.Single(addresses)["IPAddresses"]);
            Assert.Equal("00:1a:2b:3c:4d:5e", addresses[0]["MACAddress"]);
            Assert.Equal(new[] { "2390", "2400" }, Machine.Rows(asset.cimData, "Processor").ConvertAll(p => p["MaxClockSpeed"]));
            List<Dictionary<string, string>> drives = Machine.Rows(asset.cimData, "MediaAccessDevice");
            // The third drive has no serial, so its value is null, not an empty string.
            Assert.Equal(new[] { "S3Z1NB0K123456", "WX11A12B3456", null }, drives.ConvertAll(d => d["SerialNumber"]));
            Assert.Equal(new[] { "DIMM A1", "DIMM B1" }, Machine.Rows(asset.cimData, "Memory").ConvertAll(m => m["Location"]));
        }

        [Fact]
        public void InitialCheck_IsNullWhenWmiDoesNotAnswer()
        {
            Machine.UseSample();
            // This file under Temp is never created, so reading the repository fails.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Machine.Temp, "missing.xml"));

            Assert.Null(NALocalAssetScanner.Instance.InitialCheck());
        }
    }
}
