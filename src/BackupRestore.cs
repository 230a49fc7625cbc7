/*
 * Wraps SQL Server Management Objects calls that move a database between instances: a free-space
 * check, an instance list read from the registry, a server-version probe, a full backup to a .bak
 * file in the program's base directory, a restore from that file with five files relocated, and a
 * drop. BackupDatabase and RestoreDatabase share the file name built from DatabaseBackup, so a
 * restore must get the same DatabaseBackup value its backup used. Each method opens its own
 * connection from the Parametros it receives and keeps no state between calls. The space check,
 * the version probe on connection failure, and the drop write MigracaoBase_Error.log and end the
 * process through Environment.Exit, so a caller's catch never sees those errors; BackupDatabase
 * and RestoreDatabase let their exceptions reach the caller.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using System;
using System.Data;
using System.IO;
namespace MigracaoBase
{
    public class BackupRestore
    {
        private Instalacoes _instalacoes = new Instalacoes();

        /// <summary>
        /// Ends the program unless the drive holding the backup database's primary data file has
        /// room for the database plus a margin. Database.Size is read as megabytes and turned into
        /// bytes with decimal factors: a 2,000 MB database needs 2,000 × 1,000,000 + 500 ×
        /// 1,000,000 = 2,500,000,000 bytes free. Only the drive whose name matches the data file's
        /// drive letter is tested; if no drive matches, the method returns without stopping
        /// anything.
        /// </summary>
        public void VerificaEspacoDisponivelDisco(Parametros parametro)
        {
            try
            {
                Server server = new Server(new ServerConnection(parametro.ServidorInstancia, parametro.User, parametro.Password));
                Database dBase = server.Databases[parametro.DatabaseBackup];

                double dbSize = dBase.Size;
                // Splitting a path such as D:\Data on the backslash leaves "D:" in element 0,
                // which is compared with DriveInfo.Name below after a backslash is appended to
                // give "D:\".
                string[] arrCaminhoArquivo = dBase.PrimaryFilePath.Split('\\');

                double dbSizeEmBytes = dbSize * 1000000 + 500 * 1000000;

                DriveInfo[] arrDriveInfo = DriveInfo.GetDrives();

                // The log is opened in append mode and closed right after the write, so the entry
                // is on disk before any later Environment.Exit.
                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
                {
                    sw.WriteLine("Iniciado processo para verificação do espaço em disco: " + DateTime.Now.ToString()
                        + "\n Database: " + dBase.Name + "\n Tamanho da database: " + dBase.Size);
                }

                foreach (DriveInfo drive in arrDriveInfo)
                {
                    // IsReady is tested first because reading AvailableFreeSpace on a drive that
                    // is not ready throws, and && stops before that read.
                    if (drive.IsReady && drive.Name == arrCaminhoArquivo[0] + "\\" && drive.AvailableFreeSpace < dbSizeEmBytes)
                    {
                        Console.WriteLine("Espaço em disco insuficiente para prosseguir com a migração da base de dados. Tamanho mínimo necessário de " + dbSizeEmBytes + " Bytes");
                        // A StreamWriter opened without the append flag replaces the error log's
                        // earlier content, so the file holds only the latest failure; Close
                        // flushes it before Exit ends the process.
                        Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                        Console.Error.WriteLine("Espaço em disco insuficiente para prosseguir com a migração da base de dados Tamanho mínimo necessário de " + dbSizeEmBytes + " Bytes");
                        Console.Error.WriteLine(DateTime.Now);
                        Console.Error.Close();
                        Environment.Exit(0);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception from connecting, from the database lookup or from the drive scan
                // ends the process the same way as a lack of space.
                Console.WriteLine("Erro ao realizar verificação do espaço em disco. \n" + ex.Message);
                Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                Console.Error.WriteLine("Erro ao realizar verificação do espaço em disco. \n" + ex.Message);
                Console.Error.WriteLine(DateTime.Now);
                Console.Error.Close();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Returns the names of the SQL Server instances registered on this machine, taken as the
        /// value names of the Instance Names\SQL key under HKEY_LOCAL_MACHINE. The array starts
        /// with five slots and grows only when there are more names, so with two instances slots 2
        /// to 4 stay null, and without the key all five are null; callers must accept null entries.
        /// </summary>
        public string[] VerificaTodasInstanciasSQL()
        {
            string[] arrInstancesNames = new string[5];
            int indx = 0;
            // Choosing the view from the operating system's bitness lets a 32-bit process on
            // 64-bit Windows still read the 64-bit registry.
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            using (RegistryKey instanceKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false))
            {
                if (instanceKey != null)
                {
                    string[] valueNames = instanceKey.GetValueNames();
                    if (valueNames.Length > arrInstancesNames.Length)
                    {
                        // Growing to exactly the number of names keeps indx inside the array;
                        // seven names, for example, grow it from 5 to 7 slots.
                        Array.Resize(ref arrInstancesNames, valueNames.Length);
                    }

                    foreach (var instanceName in valueNames)
                    {
                        arrInstancesNames[indx] = instanceName;
                        indx++;
                    }
                }
            }
            return arrInstancesNames;
        }

        // Valores de retorno
        // 8 = SQL Server 2000
        // 9 = SQL Server 2005
        // 10 = SQL Server 2008
        // 12 = SQL Server 2014
        // 1 = SQL Server Desconhecido ou não coberto pela aplicação
        public int VerificaVersaoSQL(Parametros parametro)
        {
            int SqlVersion = 0;
            try
            {
                // Each call opens a fresh connection, so every call also tests that the server is
                // reachable; a ConnectionFailureException is logged and ends the process, while
                // other exceptions go to the caller.
                Server server = new Server(new ServerConnection(parametro.ServidorInstancia, parametro.User, parametro.Password));

                // Only the major part of the server version is used, so all builds sharing a major
                // number are treated alike.
                int retorno = server.Information.Version.Major;

                // Any major version not listed, including 11 and 13 and up, maps to 1. Main stops
                // with an error for 1.
                switch (retorno)
                {
                    case 8:
                        SqlVersion = 8;
                        break;
                    case 9:
                        SqlVersion = 9;
                        break;
                    case 10:
                        SqlVersion = 10;
                        break;
                    case 12:
                        SqlVersion = 12;
                        break;
                    default:
                        SqlVersion = 1;
                        break;
                }

                return SqlVersion;
            }

            catch (ConnectionFailureException ex)
            {
                Console.WriteLine("Falha ao conectar na base de dados");
                Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                Console.Error.WriteLine("Falha ao conectar na base de dados");
                Console.Error.WriteLine(DateTime.Now);
                Console.Error.WriteLine(ex.Message);
                Console.Error.Close();
                Environment.Exit(0);

                return 0;
            }

        }

        /// <summary>
        /// Drops the database named by DatabaseRestore on the given instance. Any failure,
        /// including a name the server does not know, is logged and ends the process instead of
        /// returning to the caller.
        /// </summary>
        public void RemoveDatabase(Parametros parametro)
        {
            String nomedatabase = parametro.DatabaseRestore;

            try
            {
                Server server = new Server(new ServerConnection(parametro.ServidorInstancia, parametro.User, parametro.Password));
                server.Databases[nomedatabase].Drop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao realizar exclusão da base de dados.");
                Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                Console.Error.WriteLine("Erro ao realizar exclusão da base de dados.");
                Console.Error.WriteLine(DateTime.Now);
                Console.Error.WriteLine(ex.Message);
                Console.Error.Close();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Writes a full backup of DatabaseBackup to the base directory plus DatabaseBackup plus
        /// ".bak", the name RestoreDatabase later reads. SQL Server writes the file itself, so that
        /// path must be reachable from the server as written. Exceptions are not caught here.
        /// </summary>
        public void BackupDatabase(Parametros parametro)
        {
            Backup bkpDatabase = new Backup();
            string bakFile = AppDomain.CurrentDomain.BaseDirectory + parametro.DatabaseBackup + ".bak";

            FileInfo filebak = new FileInfo(bakFile);
            // Removes a file left by an earlier run before the new backup starts.
            if (filebak.Exists)
            {
                filebak.Delete();
            }

            bkpDatabase.Action = BackupActionType.Database;
            bkpDatabase.BackupSetDescription = "ArchiveDataBase:" + DateTime.Now.ToShortDateString();
            bkpDatabase.BackupSetName = "Archive";
            bkpDatabase.Database = parametro.DatabaseBackup;

            BackupDeviceItem deviceItem = new BackupDeviceItem(bakFile, DeviceType.File);

            Server server = new Server(new ServerConnection(parametro.ServidorInstancia, parametro.User, parametro.Password));
            // StatementTimeout is in seconds; a large value keeps a long backup from hitting the
            // command timeout.
            server.ConnectionContext.StatementTimeout = 65534;
            // The Database object is used only for its name in the log lines.
            Database dbBackup = server.Databases[parametro.DatabaseBackup];

            // Initialize overwrites any backup sets already on the device so the file holds just
            // this backup; Checksum has the server verify page checksums while writing, and
            // ContinueAfterError lets it keep going after a checksum error instead of stopping.
            bkpDatabase.Initialize = true;
            bkpDatabase.Checksum = true;
            bkpDatabase.ContinueAfterError = true;
            bkpDatabase.Devices.Add(deviceItem);
            bkpDatabase.Incremental = false;
            bkpDatabase.ExpirationDate = DateTime.Now.AddDays(3);
            bkpDatabase.LogTruncation = BackupTruncateLogType.Truncate;
            bkpDatabase.FormatMedia = false;
            
            using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
            {
                sw.WriteLine("Iniciado backup da base de dados: " + DateTime.Now.ToString() + " Database: " + dbBackup.Name);
            }

            // Blocks until the server finishes; the closing log line is written only when the
            // backup succeeds.
            bkpDatabase.SqlBackup(server);

            using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
            {
                sw.WriteLine("Finalizado backup da base de dados: " + DateTime.Now.ToString() + " Database: " + dbBackup.Name);
            }

        }

        /// <summary>
        /// Restores the .bak named after DatabaseBackup as DatabaseRestore, replacing any database
        /// of that name, then brings it online and deletes the .bak. The backup's file list must
        /// have at least five rows in the order data, Crescente, Temporario, Fato, log; fewer rows
        /// throw, and another order pairs logical names with the wrong physical paths.
        /// </summary>
        public void RestoreDatabase(Parametros parametro)
        {
            Restore restore = new Restore();
            string bakFile = AppDomain.CurrentDomain.BaseDirectory + parametro.DatabaseBackup + ".bak";

            BackupDeviceItem deviceItem = new BackupDeviceItem(bakFile, DeviceType.File);
            restore.Devices.Add(deviceItem);
            restore.Database = parametro.DatabaseRestore;

            Server server = new Server(new ServerConnection(parametro.ServidorInstancia, parametro.User, parametro.Password));

            restore.Action = RestoreActionType.Database;

            server.ConnectionContext.StatementTimeout = 65534;

            //ReadFileList
            DataTable dbfiles = restore.ReadFileList(server);

            // ReadFileList gives one row per file in the backup, with the logical name in column
            // 0; each row position is taken as a fixed file role.
            string dataLogicalName = dbfiles.Rows[0][0].ToString();
            string crescenteLogicalName = dbfiles.Rows[1][0].ToString();
            string temporarioLogicalName = dbfiles.Rows[2][0].ToString();
            string fatoLogicalName = dbfiles.Rows[3][0].ToString();
            string logLogicalName = dbfiles.Rows[4][0].ToString();
            
            string dataLocation = null;
            string crescenteLocation = null;
            string temporarioLocation = null;
            string fatoLocation = null;
            string logLocation = null;

            // On a major version 10 target, files go to the server's DATA folder with a 2008
            // suffix and CaminhoDestino is ignored. Otherwise they go to CaminhoDestino when it is
            // set, else to the DATA folder: for DatabaseRestore Loja and InstallDataDirectory
            // C:\SQL the data file is C:\SQL\DATA\Loja.mdf. This call opens another connection and
            // ends the process if it cannot connect.
            if (VerificaVersaoSQL(parametro) == 10)
            {
                dataLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "2008.mdf";
                crescenteLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_Crescente2008.ndf";
                temporarioLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_Temporario2008.ndf";
                fatoLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_Fato2008.ndf";
                logLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_log2008.ldf";

                // Files already at the 2008 paths are deleted through this machine's file system
                // before the restore, which matches the local 2008 instance used in the shown
                // flow.
                FileInfo mdf = new FileInfo(dataLocation);
                if (mdf.Exists)
                {
                    mdf.Delete();
                }

                FileInfo ndfCrescente = new FileInfo(crescenteLocation);
                if (ndfCrescente.Exists)
                {
                    ndfCrescente.Delete();
                }

                FileInfo ndfTemp = new FileInfo(temporarioLocation);
                if (ndfTemp.Exists)
                {
                    ndfTemp.Delete();
                }

                FileInfo ndfFato = new FileInfo(fatoLocation);
                if (ndfFato.Exists)
                {
                    ndfFato.Delete();
                }

                FileInfo ldf = new FileInfo(logLocation);
                if (ldf.Exists)
                {
                    ldf.Delete();
                }
            }
            else if (parametro.CaminhoDestino == null || parametro.CaminhoDestino == "")
            {
                dataLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + ".mdf";
                crescenteLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_Crescente.ndf";
                temporarioLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_Temporario.ndf";
                fatoLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_Fato.ndf";
                logLocation = server.InstallDataDirectory + @"\DATA\" + parametro.DatabaseRestore + "_log.ldf";
            }
            else
            {
                // CaminhoDestino already ends with a backslash, so names are joined directly:
                // E:\Dados\ plus Loja gives E:\Dados\Loja.mdf.
                dataLocation = parametro.CaminhoDestino + parametro.DatabaseRestore + ".mdf";
                crescenteLocation = parametro.CaminhoDestino + parametro.DatabaseRestore + "_Crescente.ndf";
                temporarioLocation = parametro.CaminhoDestino + parametro.DatabaseRestore + "_Temporario.ndf";
                fatoLocation = parametro.CaminhoDestino + parametro.DatabaseRestore + "_Fato.ndf";
                logLocation = parametro.CaminhoDestino + parametro.DatabaseRestore + "_log.ldf";
            }

            // Each RelocateFile maps one logical name from the backup to a new physical path; a
            // file left out would be restored to the path recorded in the backup.
            RelocateFile rlfDataBase = new RelocateFile();
            rlfDataBase.LogicalFileName = dataLogicalName;
            rlfDataBase.PhysicalFileName = dataLocation;

            RelocateFile rlfLog = new RelocateFile();
            rlfLog.LogicalFileName = logLogicalName;
            rlfLog.PhysicalFileName = logLocation;

            RelocateFile rlfCrescente = new RelocateFile();
            rlfCrescente.LogicalFileName = crescenteLogicalName;
            rlfCrescente.PhysicalFileName = crescenteLocation;

            RelocateFile rlfTemporario = new RelocateFile();
            rlfTemporario.LogicalFileName = temporarioLogicalName;
            rlfTemporario.PhysicalFileName = temporarioLocation;

            RelocateFile rlfFato = new RelocateFile();
            rlfFato.LogicalFileName = fatoLogicalName;
            rlfFato.PhysicalFileName = fatoLocation;

            restore.RelocateFiles.Add(rlfDataBase);
            restore.RelocateFiles.Add(rlfLog);
            restore.RelocateFiles.Add(rlfCrescente);
            restore.RelocateFiles.Add(rlfTemporario);
            restore.RelocateFiles.Add(rlfFato);

            // Overwrites an existing database of the same name instead of failing.
            restore.ReplaceDatabase = true;

            using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
            {
                sw.WriteLine("Iniciado restore da base de dados: " + DateTime.Now.ToString());
            }

            restore.SqlRestore(server);
            // The collection loaded above lacks a database that the restore has just created, so
            // it is refreshed before the indexer looks the database up again.
            server.Databases.Refresh();
            // Brings the restored database online, then reloads the server object's cached state.
            server.Databases[parametro.DatabaseRestore].SetOnline();
            server.Refresh();

            using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
            {
                sw.WriteLine("Finalizado restore da base de dados: " + DateTime.Now.ToString());
            }

            // The .bak is deleted only after a successful restore; if the restore throws, the file
            // stays on disk.
            FileInfo file = new FileInfo(bakFile);
            if (file.Exists)
            {
                file.Delete();
            }
        }
    }
}
