using System;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    public static class CimHelper
    {
        /// <summary>
        /// Sets the value, replacing any earlier one. A null value is kept under its key.
        /// </summary>
        public static void AddDataValue(Dictionary<string, string> record, string name, string value)
        {
            record[name] = value;
        }

        /// <summary>
        /// The value under name, or null when there is none.
        /// </summary>
        public static string FindDataValue(Dictionary<string, string> record, string name)
        {
            string value;
            return record.TryGetValue(name, out value) ? value : null;
        }

        public static void AddCimDataTable(List<T_CimData> tables, string tableName, string[] fields, string[] keys, Dictionary<string, string> record)
        {
            AddCimDataTable(tables, tableName, fields, keys, new Dictionary<string, string>[] { record });
        }

        /// <summary>
        /// Adds one table. Each record's values are laid out in the order of fields; a field the
        /// record lacks is null, so a record with no values adds a row of nulls.
        /// </summary>
        public static void AddCimDataTable(List<T_CimData> tables, string tableName, string[] fields, string[] keys, Dictionary<string, string>[] records)
        {
            List<string[]> rows = new List<string[]>();
            foreach (Dictionary<string, string> record in records)
            {
                string[] row = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    row[i] = FindDataValue(record, fields[i]);
                }
                rows.Add(row);
            }
            T_CimData table = new T_CimData();
            table.tableName = tableName;
            table.fieldNames = fields;
            table.keyNames = keys;
            table.cimRecords = rows.ToArray();
            tables.Add(table);
        }

        public static T_AssetData CreateLocalAssetData(T_CimData[] tables, string errorMessage)
        {
            T_AssetData assetData = new T_AssetData();
            assetData.cimData = tables;
            assetData.errorMessage = errorMessage;
            return assetData;
        }

        /// <summary>
        /// One line per table and one per row, e.g. "  Processor[1]: CPUID=CPU0, MaxClockSpeed=2390".
        /// </summary>
        public static string[] OutputAssetData(T_AssetData assetData)
        {
            List<string> lines = new List<string>();
            if (assetData == null)
            {
                return lines.ToArray();
            }
            foreach (T_CimData table in assetData.cimData)
            {
                lines.Add(String.Format("Table {0} ({1} rows, keys {2})", table.tableName, table.cimRecords.Length, String.Join(",", table.keyNames)));
                for (int row = 0; row < table.cimRecords.Length; row++)
                {
                    List<string> values = new List<string>();
                    for (int i = 0; i < table.fieldNames.Length; i++)
                    {
                        values.Add(table.fieldNames[i] + "=" + table.cimRecords[row][i]);
                    }
                    lines.Add(String.Format("  {0}[{1}]: {2}", table.tableName, row + 1, String.Join(", ", values)));
                }
            }
            if (!String.IsNullOrEmpty(assetData.errorMessage))
            {
                lines.Add("Error: " + assetData.errorMessage);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// SMBIOS stores the first three UUID groups little-endian, and VMware reports them in
        /// that byte order: each of those groups has its bytes reversed, so
        /// "564D1234-5678-9ABC-..." becomes "34124D56-7856-BC9A-...". Text that is not a UUID is
        /// returned as it is.
        /// </summary>
        public static string reorderVMwareUUID(string uuid)
        {
            string[] groups = uuid.Split('-');
            if (uuid.Length != 36 || groups.Length != 5)
            {
                return uuid;
            }
            for (int g = 0; g < 3; g++)
            {
                string reversed = "";
                for (int i = groups[g].Length - 2; i >= 0; i -= 2)
                {
                    reversed += groups[g].Substring(i, 2);
                }
                groups[g] = reversed;
            }
            return String.Join("-", groups);
        }
    }
}
