// Stand-in for the Asigra DS-Client API (AsigraDSClientApi.dll), which the agent loads by file
// path and calls by reflection. Only the members the agent calls are here. The DS-Client's
// account, listening port and backup sets are read from the XML file named by the environment
// variable ASIGRA_DSCLIENT_DATA:
// <dsclient port="4404" user="..." password="..."><set id="1" name="..." computer="..." type="FileSystem" lastBackup="UNIX-SECONDS"/></dsclient>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace AsigraDSClientApi
{
    public enum EActivityType
    {
        EActivityType__Backup
    }

    public enum EBackupDataType
    {
        EBackupDataType__FileSystem,
        EBackupDataType__MSSQLServer,
        EBackupDataType__MSExchange
    }

    public static class ApiFactory
    {
        public static DSClientConnection CreateConnection(string uri, string version, string user, string password)
        {
            string file = Environment.GetEnvironmentVariable("ASIGRA_DSCLIENT_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new IOException("No DS-Client answers at " + uri);
            }
            XmlDocument document = new XmlDocument();
            document.Load(file);
            XmlElement dsclient = document.DocumentElement;
            if (new Uri(uri).Port.ToString() != dsclient.GetAttribute("port"))
            {
                throw new IOException("No DS-Client answers at " + uri);
            }
            if (user != dsclient.GetAttribute("user") || password != dsclient.GetAttribute("password"))
            {
                throw new UnauthorizedAccessException("Logon failure: unknown user name or bad password.");
            }
            return new DSClientConnection(dsclient);
        }
    }

    public class DSClientConnection
    {
        private readonly XmlElement dsclient;

        internal DSClientConnection(XmlElement dsclient)
        {
            this.dsclient = dsclient;
        }

        public BackupSet[] backup_sets()
        {
            List<BackupSet> sets = new List<BackupSet>();
            foreach (XmlNode node in dsclient.GetElementsByTagName("set"))
            {
                sets.Add(new BackupSet((XmlElement)node));
            }
            return sets.ToArray();
        }

        public void logout()
        {
        }
    }

    public class BackupSet
    {
        private readonly XmlElement set;

        internal BackupSet(XmlElement set)
        {
            this.set = set;
        }

        public int getID()
        {
            return int.Parse(set.GetAttribute("id"));
        }

        public string getName()
        {
            return set.GetAttribute("name");
        }

        public string getComputerName()
        {
            return set.GetAttribute("computer");
        }

        public EBackupDataType getDataType()
        {
            return (EBackupDataType)Enum.Parse(typeof(EBackupDataType), "EBackupDataType__" + set.GetAttribute("type"));
        }

        public BackupActivity getLastActivityOfType(EActivityType type)
        {
            return set.HasAttribute("lastBackup") ? new BackupActivity(int.Parse(set.GetAttribute("lastBackup"))) : null;
        }
    }

    public class BackupActivity
    {
        public int start_time;

        internal BackupActivity(int startTime)
        {
            start_time = startTime;
        }
    }
}
