/*
 * Runs the Backup collector the way the agent does. Each test first sets up the sample machine and
 * writes its registry, then runs a full scan that stores the task parameters, then asks the
 * factory's Backup collector for a T_CimHolder. Assertions flatten the BackupJob and
 * BackupDiscoConfig rows into pipe-joined strings, so a changed field or a changed row order shows
 * up as one differing string. Dispose deletes the registry keys, then blanks and saves
 * DiscoveryConfig's AsigraDLL, so a library path recorded by one test is not seen by the next.
 */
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
            // UseSample must run before the registry is created: it sets the registry path
            // variable that the first registry use reads, and the variables the scan reads.
            Machine.UseSample();
            registry = new Machine.Registry();
        }

        public void Dispose()
        {
            registry.Dispose();
            // DiscoveryConfig.Instance is shared and saved to disk, and the first test checks that
            // a scan filled this field in, so it is cleared and saved again after every test.
            DiscoveryConfig.Instance.AsigraDLL = "";
            DiscoveryConfig.Instance.Save();
        }

        private static string Base64(string text)
        {
            // Credentials go into the task encoded, and the expected BackupDiscoConfig rows hold
            // the same encoded text, so the collector passes them on without decoding them.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// As the agent does it: a full scan with the task parameters, then the factory's Backup
        /// collector, which reads them through RequestDTO.
        /// </summary>
        private static T_CimHolder FullScanThenBackup(params string[] task)
        {
            string error;
            // The error from the full scan is discarded; only the collector's own ErrorMessage is
            // asserted.
            NALocalAssetScanner.Instance.DoFullScan(FullScan.Task(task), out error);
            // Asks for the Backup type alone and takes the first collector in the returned list.
            return AssetDiscoFactory.Instance.GetAssetCollectors(new[] { AssetDiscoFactory.AssetCollectorType.Backup })[0].GetAssetDiscoData();
        }

        [Fact]
        public void BackupCollector_ReportsAsigraSetsAndBackupExecJobs()
        {
            // Both discovery types are enabled in one task, so one holder carries rows from each,
            // with the XABackup rows ahead of the BackupExec rows.
            T_CimHolder holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", Base64("backupadmin"), "XAPASSWORD", Base64("S3cret!"),
                "BACKUPEXEC", "true", "BEINSTANCE", "BKUPEXEC", "BEACCOUNT", Base64("beuser"), "BEPASSWORD", Base64("bepass"), "BEDATABASE", "BEDB");

            Assert.Equal(new[] { "XABackup|101|Daily file server|FILESRV01|File System|2025-12-13 00:00:00", "XABackup|102|SQL nightly|SQLSRV01|MSSQLServer|2025-12-13 02:00:00",
                    "BackupExec|201|Nightly full backup|FILESRV01|Backup|2025-12-12 22:00:03", "BackupExec|202|Exchange incremental|MAILSRV01|Backup|2025-12-12 12:00:00",
                    "BackupExec|203|Verify tapes|FILESRV01|Verify|2025-12-07 03:30:00" },
                Machine.Rows(holder.CimDataArray, "BackupJob").ConvertAll(j => j["DiscoveryType"] + "|" + j["JobGuid"] + "|" + j["JobName"] + "|" + j["DeviceName"] + "|" + j["SetDesc"] + "|" + j["JobSchedule"]));
            // Each config row leaves blank the fields its type does not use: XABackup has no
            // Instance or DBName, and BackupExec has no Port. Account and password stay encoded.
            Assert.Equal(new[] { "XABackup|127.0.0.1|4404|||" + Base64("backupadmin") + "|" + Base64("S3cret!"), "BackupExec|localhost||BKUPEXEC|BEDB|" + Base64("beuser") + "|" + Base64("bepass") },
                Machine.Rows(holder.CimDataArray, "BackupDiscoConfig").ConvertAll(c => c["DiscoveryType"] + "|" + c["TargetURI"] + "|" + c["Port"] + "|" + c["Instance"] + "|" + c["DBName"] + "|" + c["Account"] + "|" + c["Password"]));
            Assert.Empty(holder.ErrorMessage);
            // The scan records, in the shared config, the path of the client API library it used;
            // Dispose clears it again.
            Assert.EndsWith("AsigraDSClientApi.dll", DiscoveryConfig.Instance.AsigraDLL);

            // A set that never ran is still reported, without a last backup time.
            Machine.UseEdited("ASIGRA_DSCLIENT_DATA", "dsclient.xml", " lastBackup=\"1765591200\"", "");
            // With that attribute removed from set 102, the set's JobSchedule comes back empty
            // while set 101 keeps its time. BackupExec is not enabled this time, so only the two
            // XABackup rows appear.
            holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", Base64("backupadmin"), "XAPASSWORD", Base64("S3cret!"));
            Assert.Equal(new[] { "101|2025-12-13 00:00:00", "102|" }, Machine.Rows(holder.CimDataArray, "BackupJob").ConvertAll(j => j["JobGuid"] + "|" + j["JobSchedule"]));
        }

        [Fact]
        public void BackupCollector_WithAWrongBackupExecPasswordReportsTheLoginFailure()
        {
            T_CimHolder holder = FullScanThenBackup("BACKUPEXEC", "true", "BEINSTANCE", "BKUPEXEC", "BEACCOUNT", Base64("beuser"), "BEPASSWORD", Base64("wrong"), "BEDATABASE", "BEDB");

            // The message starts with empty pipe-separated fields before the BackupExec prefix,
            // followed by the database server's login text.
            Assert.StartsWith("|||||BackupExec:|||||Login failed for user 'beuser'.", holder.ErrorMessage);
            // With no rows the failed configuration change (integrated security) is delivered too.
            Assert.Contains("Kerberos", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);
        }

        [Fact]
        public void BackupCollector_EndsInAnAsigraErrorWithoutRows()
        {
            string user = Base64("backupadmin");
            // XAPORT is left out, so the collector reports the missing parameter as its whole
            // error and returns no rows.
            T_CimHolder holder = FullScanThenBackup("XABACKUP", "true", "XAUSERNAME", user, "XAPASSWORD", Base64("S3cret!"));
            Assert.Equal("Asigra: The DS-Client port (XAPORT) was not given.", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);

            // A port is given but the password is wrong, so the logon failure becomes the
            // collector's whole error, again with no rows.
            holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", user, "XAPASSWORD", Base64("wrong"));
            Assert.Equal("Asigra: Logon failure: unknown user name or bad password.", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);

            Machine.UseEdited("WMI_REPOSITORY", "wmi-repository.xml", "<Caption>DS-Client</Caption><StartName>LocalSystem</StartName><State>Running", "<Caption>DS-Client</Caption><StartName>LocalSystem</StartName><State>Stopped");
            // The edited WMI copy shows the DS-Client service as Stopped, so the same good
            // credentials now end in the not-started error.
            holder = FullScanThenBackup("XABACKUP", "true", "XAPORT", "4404", "XAUSERNAME", user, "XAPASSWORD", Base64("S3cret!"));
            Assert.Equal("Asigra: The DS-Client service is not started.", holder.ErrorMessage);
            Assert.Empty(holder.CimDataArray);
        }
    }
}
