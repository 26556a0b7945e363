/*
 * Sets up the environment the tests scan against. UseSample points the reading code at sample
 * files through environment variables and puts the wuauclt folder first on PATH. Rows turns a
 * scan's T_CimData tables into dictionaries keyed by field name. UseEdited swaps one sample file
 * for an edited copy under Temp. Registry writes a fixed set of machine keys into the registry
 * that Mono keeps under Temp, and deletes them when disposed. Environment variables and the
 * registry are process-wide, so an edit made by one test stays in place until UseSample or Dispose
 * runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.serverproxy;
using Microsoft.Win32;
using Xunit;

namespace LocalAssetScanner.Tests
{
    /// <summary>
    /// Points the stand-ins at the sample data in stubs/sample, or at an edited copy of a sample
    /// file, and removes what a test wrote.
    /// </summary>
    public static class Machine
    {
        /// <summary>
        /// Resolved four folders up from the build output, so it relies on the test binaries
        /// staying at that depth.
        /// </summary>
        public static readonly string Sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sample"));
        /// <summary>
        /// Holds the registry, the update log and the edited copies; every test and every run share
        /// it.
        /// </summary>
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "localassetscanner-tests");

        /// <summary>
        /// Also moves Mono's machine registry to the temporary folder; Mono reads
        /// MONO_REGISTRY_PATH at the first registry use, which comes after this.
        /// </summary>
        public static void UseSample()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Sample, "wmi-repository.xml"));
            Environment.SetEnvironmentVariable("WTS_SESSIONS", Path.Combine(Sample, "sessions.txt"));
            Environment.SetEnvironmentVariable("WSUS_CATALOG", Path.Combine(Sample, "wsus-catalog.xml"));
            Environment.SetEnvironmentVariable("IIS_METABASE", Path.Combine(Sample, "iis-metabase.xml"));
            Environment.SetEnvironmentVariable("ASIGRA_DSCLIENT_DATA", Path.Combine(Sample, "dsclient.xml"));
            Environment.SetEnvironmentVariable("WUAUCLT_LOG", Path.Combine(Temp, "wuauclt.log"));
            // The folder is prepended only if it is not already on PATH, so repeated calls do not
            // grow PATH. Entries are joined with ':' as on Unix.
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.Contains(Path.Combine(Sample, "../wuauclt")))
            {
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Sample, "../wuauclt") + ":" + path);
            }
            // Created last; the registry and log paths set above point inside it.
            Directory.CreateDirectory(Temp);
        }

        /// <summary>
        /// The rows of the tables of that name, each as field name to value; null when there is none.
        /// </summary>
        public static List<Dictionary<string, string>> Rows(T_CimData[] tables, string tableName)
        {
            // Stays null until a table of that name is found, so a missing table gives null and a
            // table with no records gives an empty list.
            List<Dictionary<string, string>> rows = null;
            foreach (T_CimData table in tables)
            {
                // Several tables may share a name; their records are appended in array order.
                if (table.tableName == tableName)
                {
                    rows = rows ?? new List<Dictionary<string, string>>();
                    foreach (string[] record in table.cimRecords)
                    {
                        Dictionary<string, string> row = new Dictionary<string, string>();
                        for (int i = 0; i < record.Length; i++)
                        {
                            // Values are matched to fieldNames by position, and a repeated field
                            // name keeps the last value.
                            row[table.fieldNames[i]] = record[i];
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Points variable at a copy of the sample file in which each old text is replaced.
        /// </summary>
        public static void UseEdited(string variable, string sampleFile, params string[] oldAndNew)
        {
            string text = File.ReadAllText(Path.Combine(Sample, sampleFile));
            for (int i = 0; i < oldAndNew.Length; i += 2)
            {
                // The test fails if the old text is missing, so a changed sample file cannot
                // silently leave the copy unedited.
                Assert.Contains(oldAndNew[i], text);
                // Replace changes every occurrence, not only the first.
                text = text.Replace(oldAndNew[i], oldAndNew[i + 1]);
            }
            // The copy keeps the sample file's name, so editing the same file twice overwrites the
            // previous copy.
            string copy = Path.Combine(Temp, sampleFile);
            File.WriteAllText(copy, text);
            Environment.SetEnvironmentVariable(variable, copy);
        }

        /// <summary>
        /// The registry of the sample machine, written to the tests' Mono registry; Dispose deletes it.
        /// </summary>
        public sealed class Registry : IDisposable
        {
            /// <summary>
            /// Dispose deletes these two whole subtrees, which also removes any keys a test adds
            /// beneath them.
            /// </summary>
            private static readonly string[] Roots = { @"SOFTWARE\Microsoft", @"SOFTWARE\Wow6432Node" };

            public Registry()
            {
                // Deletes leftovers first, so every instance starts from the same keys.
                Dispose();
                byte[] windowsId = new byte[164];
                RegistryKey windows = Key(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                windows.SetValue("DigitalProductId", windowsId);
                windows.SetValue("InstallDate", 1705314600);
                string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
                string uninstall32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
                App(uninstall + "{90140000-0011-0000-1000-0000000FF1CE}", "Microsoft Office Professional Plus 2010", "14.0.7015.1000", "Microsoft Corporation", "20240120");
                // This entry has an empty publisher and no install date; its twin under the 32-bit
                // root has both, and the scan merges the two.
                App(uninstall + "7-Zip", "7-Zip 23.01 (x64)", "23.01", "", null);
                App(uninstall32 + "7-Zip", "7-Zip 23.01 (x64)", "23.01", "Igor Pavlov", "20230301");
                App(uninstall + "KB5031356", "Security Update for Windows (KB5031356)", "", "Microsoft Corporation", "20231010");
                // The install date uses dashes and the name contains a comma, which checks how the
                // scan handles both.
                App(uninstall32 + "Reader", "Adobe Acrobat, Reader", "23.006", "Adobe", "2023-11-05");
                // This entry gets only a name and a parent name: no version, publisher or date.
                Key(uninstall + "Proofing").SetValue("DisplayName", "Microsoft Office Proofing (English)");
                Key(uninstall + "Proofing").SetValue("ParentDisplayName", "Microsoft Office Professional Plus 2010");
                byte[] officeId = new byte[1272];
                officeId[808] = 1;
                RegistryKey office = Key(@"SOFTWARE\Microsoft\Office\14.0\Registration\{90140000-0011-0000-1000-0000000FF1CE}");
                office.SetValue("ProductName", "Microsoft Office Professional Plus 2010");
                office.SetValue("ProductID", "82503-234-0000106-12345");
                office.SetValue("DigitalProductID", officeId);
                RegistryKey wsus = Key(@"SOFTWARE\Microsoft\Update Services\Server\Setup");
                wsus.SetValue("VersionString", "3.2.7600.251");
                wsus.SetValue("PortNumber", 8530);
                wsus.SetValue("IISTargetWebSiteIndex", 1);
            }

            private static RegistryKey Key(string path)
            {
                return Microsoft.Win32.Registry.LocalMachine.CreateSubKey(path);
            }

            private static void App(string path, string name, string version, string publisher, string installDate)
            {
                RegistryKey app = Key(path);
                app.SetValue("DisplayName", name);
                app.SetValue("DisplayVersion", version);
                app.SetValue("Publisher", publisher);
                // A null date leaves the value out instead of writing an empty one.
                if (installDate != null)
                {
                    app.SetValue("InstallDate", installDate);
                }
            }

            public void Dispose()
            {
                foreach (string root in Roots)
                {
                    // Passing false means a root that is already missing is not an error, so
                    // Dispose can run twice.
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(root, false);
                }
            }
        }
    }
}
