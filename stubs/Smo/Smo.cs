// Stand-in for SQL Server Management Objects (SMO) and for the SQL Server it drives, neither of
// which can be had here. It holds only the members that MigracaoBase calls, and does their work on
// files: a server instance is a folder under SqlServer/ beside the program, holding server.txt
// (version, user, password) and one <database>.db file per database, a "logical=physical" line
// per database file, the primary data file first.
using Microsoft.SqlServer.Management.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Microsoft.SqlServer.Management.Common
{
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message) : base(message) { }
    }

    public class ServerConnection
    {
        internal readonly string ServerInstance, Login, Password;

        public ServerConnection(string serverInstance, string login, string password)
        {
            ServerInstance = serverInstance;
            Login = login;
            Password = password;
        }

        public int StatementTimeout { get; set; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>The instance layout, shared with the setup stand-in.</summary>
    internal static class Instance
    {
        internal const string Settings = "server.txt";

        /// <summary>Maps a server name to its folder, with "\" as a folder separator.</summary>
        internal static string Folder(string serverInstance)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer", Local(serverInstance)));
        }

        internal static string Local(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>Reads "key=value" lines in order; other lines are skipped and quotes are trimmed.</summary>
        internal static List<KeyValuePair<string, string>> Read(string file)
        {
            return File.ReadAllLines(file).Where(l => l.Contains("="))
                .Select(l => new KeyValuePair<string, string>(l.Substring(0, l.IndexOf('=')).Trim(), l.Substring(l.IndexOf('=') + 1).Trim().Trim('"')))
                .ToList();
        }

        internal static void Create(string serverInstance, int version, string user, string password)
        {
            string folder = Folder(serverInstance);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, Settings), new[] { "version=" + version, "user=" + user, "password=" + password });
        }
    }

    public enum BackupActionType { Database }
    public enum BackupTruncateLogType { Truncate }
    public enum RestoreActionType { Database }
    public enum DeviceType { File }

    public class Server
    {
        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
        }

        public ServerConnection ConnectionContext { get; }

        /// <summary>The instance folder, after the login is checked against its settings.</summary>
        internal string Folder
        {
            get
            {
                string folder = Instance.Folder(ConnectionContext.ServerInstance);
                string settings = Path.Combine(folder, Instance.Settings);
                if (!File.Exists(settings))
                {
                    throw new ConnectionFailureException("Servidor não encontrado: " + ConnectionContext.ServerInstance);
                }
                var valores = Instance.Read(settings).ToDictionary(v => v.Key, v => v.Value);
                if (valores["user"] != ConnectionContext.Login || valores["password"] != ConnectionContext.Password)
                {
                    throw new ConnectionFailureException("Falha de login para o usuário " + ConnectionContext.Login);
                }
                return folder;
            }
        }

        private DatabaseCollection _databases;

        public DatabaseCollection Databases => _databases ?? (_databases = new DatabaseCollection(Folder));

        public Information Information => new Information(Folder);

        public string InstallDataDirectory => Folder;

        /// <summary>Server properties are read afresh on each use; the database list is kept until Databases.Refresh().</summary>
        public void Refresh() { }
    }

    public class Information
    {
        internal Information(string folder)
        {
            Version = new Version(int.Parse(Instance.Read(Path.Combine(folder, Instance.Settings)).First(v => v.Key == "version").Value), 0);
        }

        public Version Version { get; }
    }

    /// <summary>The databases the instance held when the list was loaded, as SMO keeps them until a refresh.</summary>
    public class DatabaseCollection
    {
        private readonly string _folder;
        private HashSet<string> _nomes;

        internal DatabaseCollection(string folder)
        {
            _folder = folder;
            Refresh();
        }

        public void Refresh()
        {
            _nomes = new HashSet<string>(Directory.GetFiles(_folder, "*.db").Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Null for a database the loaded list doesn't hold.</summary>
        public Database this[string name] => _nomes.Contains(name) ? new Database(_folder, name) : null;
    }

    public class Database
    {
        private readonly string _entry;

        internal Database(string folder, string name)
        {
            Name = name;
            _entry = Path.Combine(folder, name + ".db");
            Files = Instance.Read(_entry);
        }

        /// <summary>Logical and physical names of the database's files, the primary data file first.</summary>
        internal List<KeyValuePair<string, string>> Files { get; }

        public string Name { get; }

        /// <summary>Megabytes.</summary>
        public double Size => Files.Sum(f => new FileInfo(f.Value).Length) / (1024.0 * 1024.0);

        public string PrimaryFilePath => Path.GetDirectoryName(Files[0].Value);

        public void Drop()
        {
            foreach (var file in Files)
            {
                File.Delete(file.Value);
            }
            File.Delete(_entry);
        }

        /// <summary>A restored database is online at once.</summary>
        public void SetOnline() { }
    }

    public class BackupDeviceItem
    {
        internal readonly string Name;

        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
        }
    }

    public class RelocateFile
    {
        public string LogicalFileName { get; set; }
        public string PhysicalFileName { get; set; }
    }

    public abstract class BackupRestoreBase
    {
        public string Database { get; set; }
        public List<BackupDeviceItem> Devices { get; } = new List<BackupDeviceItem>();
    }

    /// <summary>Writes the database's files (logical name, physical name, content, in order) to the device file.</summary>
    public class Backup : BackupRestoreBase
    {
        public BackupActionType Action { get; set; }
        public string BackupSetDescription { get; set; }
        public string BackupSetName { get; set; }
        public bool Initialize { get; set; }
        public bool Checksum { get; set; }
        public bool ContinueAfterError { get; set; }
        public bool Incremental { get; set; }
        public DateTime ExpirationDate { get; set; }
        public BackupTruncateLogType LogTruncation { get; set; }
        public bool FormatMedia { get; set; }

        public void SqlBackup(Server srv)
        {
            Database dbase = srv.Databases[Database] ?? throw new InvalidOperationException("Database não encontrada: " + Database);
            using (var writer = new BinaryWriter(File.Create(Instance.Local(Devices[0].Name))))
            {
                writer.Write(dbase.Files.Count);
                foreach (var file in dbase.Files)
                {
                    byte[] content = File.ReadAllBytes(file.Value);
                    writer.Write(file.Key);
                    writer.Write(file.Value);
                    writer.Write(content.Length);
                    writer.Write(content);
                }
            }
        }
    }

    public class Restore : BackupRestoreBase
    {
        public RestoreActionType Action { get; set; }
        public List<RelocateFile> RelocateFiles { get; } = new List<RelocateFile>();
        public bool ReplaceDatabase { get; set; }

        /// <summary>The backup's files in order: logical name, physical name, content.</summary>
        private IEnumerable<Tuple<string, string, byte[]>> ReadDevice()
        {
            using (var reader = new BinaryReader(File.OpenRead(Instance.Local(Devices[0].Name))))
            {
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    yield return Tuple.Create(reader.ReadString(), reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
                }
            }
        }

        public DataTable ReadFileList(Server srv)
        {
            var table = new DataTable();
            table.Columns.Add("LogicalName");
            table.Columns.Add("PhysicalName");
            foreach (var file in ReadDevice())
            {
                table.Rows.Add(file.Item1, file.Item2);
            }
            return table;
        }

        public void SqlRestore(Server srv)
        {
            string folder = srv.Folder;
            if (srv.Databases[Database] != null && !ReplaceDatabase)
            {
                throw new InvalidOperationException("A database " + Database + " já existe");
            }
            var entry = new List<string>();
            foreach (var file in ReadDevice())
            {
                string physical = Instance.Local(RelocateFiles.FirstOrDefault(r => r.LogicalFileName == file.Item1)?.PhysicalFileName ?? file.Item2);
                Directory.CreateDirectory(Path.GetDirectoryName(physical));
                File.WriteAllBytes(physical, file.Item3);
                entry.Add(file.Item1 + "=" + physical);
            }
            File.WriteAllLines(Path.Combine(folder, Database + ".db"), entry);
        }
    }
}
