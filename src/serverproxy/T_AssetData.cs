namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// One table of asset data: its name, its field names, the fields that identify a row, and
    /// the rows, each holding its values in the order of fieldNames.
    /// </summary>
    public class T_CimData
    {
        public string tableName;
        public string[] fieldNames;
        public string[] keyNames;
        public string[][] cimRecords;
    }

    /// <summary>
    /// The asset data of one scan, as it is delivered to the server.
    /// </summary>
    public class T_AssetData
    {
        public T_CimData[] cimData;
        public string errorMessage;
    }
}
