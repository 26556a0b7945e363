using System;
using System.Collections.Generic;
using System.Text;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.localAssetScanner;
using Xunit;

namespace LocalAssetScanner.Tests
{
    public class BackupTests : IDisposable
    {
        private readonly Machine.Registry registry;

        public BackupTests()
        {
            Machine.UseSample();
            registry = new Machine.Registry();
        }

        public void Dispose()
        {
            registry.Dispose();
            DiscoveryConfig.Instance.AsigraDLL = "";
            DiscoveryConfig.Instance.Save();
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// As the agent does it: a full scan with the task parameters, then the factory's Backup
        /// collector, which reads them through RequestDTO.
        /// </summary>
        private static T_CimHolder FullScanThenBackup(params string[] task)
        {
            string error;
            NALocalAssetScanner.Instance.DoFullScan(FullScan.Task(task), out error);
            return AssetDiscoFactory.Instance.GetAssetCollectors(new[] { AssetDiscoFactory.AssetCollectorType.Backup })[0].GetAssetDiscoData();
        }

        [Fact]
        public void BackupCollector_ReportsAsigraSetsAndTheBackupExecConnectionFailure()
        {
            T_CimHolder holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", Base64("backupadmin"), "XAPASSWORD", Base64("S3cret!"),
                "BACKUPEXEC", "true", "BEINSTANCE", "MSSQLSERVER", "BEACCOUNT", Base64("beuser"), "BEPASSWORD", Base64("bepass"), "BEDATABASE", "BEDB");

            Assert.Equal(new[] { "101|Daily file server|FILESRV01|File System|2025-12-13 00:00:00", "102|SQL nightly|SQLSRV01|MSSQLServer|2025-12-13 02:00:00" },
                Machine.Rows(holder.CimDataArray, "BackupJob").ConvertAll(j => j["JobGuid"] + "|" + j["JobName"] + "|" + j["DeviceName"] + "|" + j["SetDesc"] + "|" + j["JobSchedule"]));
            Dictionary<string, string> config = Assert.Single(Machine.Rows(holder.CimDataArray, "BackupDiscoConfig"));
            Assert.Equal("XABackup|127.0.0.1|4404|" + Base64("backupadmin") + "|" + Base64("S3cret!"),
                config["DiscoveryType"] + "|" + config["TargetURI"] + "|" + config["Port"] + "|" + config["Account"] + "|" + config["Password"]);
            Assert.StartsWith("|||||BackupExec:|||||", holder.ErrorMessage);
            Assert.EndsWith("AsigraDSClientApi.dll", DiscoveryConfig.Instance.AsigraDLL);
        }

        [Fact]
        public void BackupCollector_EndsInAnAsigraErrorWithoutRows()
        {
            string user = Base64("backupadmin");
            T_CimHolder holder = FullScanThenBackup("XABACKUP", "true", "XAUSERNAME", user, "XAPASSWORD", Base64("S3cret!"));
            Assert.Equal("Asigra: The DS-Client port (XAPORT) was not given.", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);

            holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", user, "XAPASSWORD", Base64("wrong"));
            Assert.Equal("Asigra: Logon failure: unknown user name or bad password.", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);

            Machine.UseEdited("WMI_REPOSITORY", "wmi-repository.xml", "<Caption>DS-Client</Caption><StartName>LocalSystem</StartName><State>Running", "<Caption>DS-Client</Caption><StartName>LocalSystem</StartName><State>Stopped");
            holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", user, "XAPASSWORD", Base64("S3cret!"));
            Assert.Equal("Asigra: The DS-Client service is not started.", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);
        }
    }
}
