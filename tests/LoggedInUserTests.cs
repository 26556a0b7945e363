/*
 * Checks how logged-in users are listed and when DoSimpleScan asks for its result to be sent.
 * Sessions writes a semicolon-separated session list and points WTS_SESSIONS at it; the last two
 * fields of each line are user and domain. DoSimpleScan compares the user it finds with the name,
 * domain and logged-in flag kept in DiscoveryConfig.Instance. For that reason the constructor and
 * Dispose both reset and save those fields, and the steps inside the second test depend on running
 * in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace LocalAssetScanner.Tests
{
    public class LoggedInUserTests : IDisposable
    {
        private static readonly string ApplianceSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplianceConfig.txt");

        public LoggedInUserTests()
        {
            Machine.UseSample();
            // Dispose is reused to clear the saved user, so each test starts with no one logged
            // in.
            Dispose();
        }

        public void Dispose()
        {
            DiscoveryConfig.Instance.LoggedInUserName = "";
            DiscoveryConfig.Instance.LoggedInUserDomain = "";
            DiscoveryConfig.Instance.UserLoggedIn = false;
            DiscoveryConfig.Instance.Save();
        }

        private static void Sessions(params string[] lines)
        {
            string file = Path.Combine(Machine.Temp, "sessions.txt");
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable("WTS_SESSIONS", file);
        }

        private static string Scan(bool firstScanAtStartUp, out bool sendResponse)
        {
            T_AssetData asset = NALocalAssetScanner.Instance.DoSimpleScan(null, out sendResponse, firstScanAtStartUp);
            List<Dictionary<string, string>> rows = Machine.Rows(asset.cimData, "lastloggedinuser");
            // Null when the scan left out the lastloggedinuser table.
            return rows == null ? null : rows[0]["userdomain"] + "\\" + rows[0]["username"] + ":" + rows[0]["stillloggedin"];
        }

        [Fact]
        public void GetLastLoggedInUser_ListsTheUsersOfTheSessions()
        {
            // Sessions with an empty user are skipped, and a user without a domain is listed by
            // name alone.
            Sessions("0;Services;;", "1;Console;alice;CORP", "2;RDP-Tcp#1;bob;", "65536;RDP-Tcp;;");
            GetLastLoggedInUser users = new GetLastLoggedInUser(NALocalAssetScanner.logger);

            Assert.Equal(new[] { "CORP\\alice", "bob" }, users.ListUsers(NALocalAssetScanner.LOCALHOST));
        }

        [Fact]
        public void DoSimpleScan_SendsOnlyLogOnLogOffAndUserChanges()
        {
            bool send;
            Sessions("1;Console;alice;CORP");
            // A first user with nothing saved is a change, so the row is reported and sent.
            Assert.Equal("CORP\\alice:True", Scan(false, out send));
            Assert.True(send);

            Sessions("1;Console;ALICE;corp");
            // The same user in other letter case is not a change: there is no row and nothing to
            // send.
            Assert.Null(Scan(false, out send));
            Assert.False(send);
            // With firstScanAtStartUp true the row is reported, spelled as the session gives it,
            // but still not sent.
            Assert.Equal("corp\\ALICE:True", Scan(true, out send));
            Assert.False(send);

            Sessions("0;Services;;");
            // With no user session, the saved user is reported with stillloggedin False and sent
            // once. The spelling is still the one the first scan saved, so a change of case alone
            // did not update the saved name.
            Assert.Equal("CORP\\alice:False", Scan(false, out send));
            Assert.True(send);
            // The logoff was already reported, so repeating the scan gives nothing.
            Assert.Null(Scan(false, out send));
            Assert.False(send);

            Sessions("1;Console;bob;");
            // A user without a domain is reported under the machine name, and the new name is
            // written to DiscoveryConfig.txt.
            Assert.Equal(Environment.MachineName + "\\bob:True", Scan(false, out send));
            Assert.True(send);
            Assert.Contains("LoggedInUserName=bob", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiscoveryConfig.txt")));
        }

        [Fact]
        public void DoSimpleScan_RefusesANameOutsidePrintableAscii()
        {
            bool send;
            Sessions("1;Console;jos\u00e9;CORP");

            // A name with a character outside printable ASCII yields no asset at all, even at
            // start-up, and the user is not marked logged in.
            Assert.Null(NALocalAssetScanner.Instance.DoSimpleScan(null, out send, true));
            Assert.False(send);
            Assert.False(DiscoveryConfig.Instance.UserLoggedIn);
        }

        [Fact]
        public void DisableLastLoginDataCollection_LeavesNoUsers()
        {
            Sessions("1;Console;alice;CORP");
            string settings = File.ReadAllText(ApplianceSettings);
            // The settings text and its write time are both put back in finally, so anything that
            // checks the file's write time sees it unchanged.
            DateTime written = File.GetLastWriteTimeUtc(ApplianceSettings);
            try
            {
                File.WriteAllText(ApplianceSettings, "DisableLastLoginDataCollection=true\n");
                Assert.Empty(new GetLastLoggedInUser(null).ListUsers(NALocalAssetScanner.LOCALHOST));
            }
            finally
            {
                File.WriteAllText(ApplianceSettings, settings);
                File.SetLastWriteTimeUtc(ApplianceSettings, written);
            }
            // With the settings restored, the same session gives one user again.
            Assert.Single(new GetLastLoggedInUser(null).ListUsers(NALocalAssetScanner.LOCALHOST));
        }
    }
}
