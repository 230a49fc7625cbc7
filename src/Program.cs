/*
 * Entry point that migrates one database from a source server to a target server, both given on
 * the command line. It checks free space and the source version, then either backs up and restores
 * directly, or, for a major version 8 source, routes the database through a local instance named
 * SQL2008MIGRACAO: install it if absent, restore there, back up again, restore to the target, then
 * drop the copy and uninstall. Progress goes to MigracaoBase_Log.log and failures to
 * MigracaoBase_Error.log beside the executable.
 */
using System;
using System.IO;

namespace MigracaoBase
{
    internal class Program
    {
        /// <summary>
        /// Source connection and database, from args 0 to 3.
        /// </summary>
        private static Parametros parametrosBackup;
        /// <summary>
        /// Target connection from args 4, 6 and 7 with the new database name from args 5;
        /// DatabaseBackup names the .bak to read.
        /// </summary>
        private static Parametros parametrosRestore;

        /// <summary>
        /// Settings for the local 2008 instance, built only on the version 8 path.
        /// </summary>
        private static Parametros parametrosBackup2008;
        private static Parametros parametrosRestore2008;

        private static Instalacoes instalacoes;
        private static BackupRestore backuprestore;

        static void Main(string[] args)
        {
            instalacoes = new Instalacoes();
            backuprestore = new BackupRestore();

            try
            {
                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
                {
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("Iniciado processo de execução do programa de Migração de Base de Dados: " + DateTime.Now.ToString());
                }

                // Argument order: 0 source instance, 1 source database, 2 source user, 3 source
                // password, 4 target instance, 5 target database, 6 target user, 7 target
                // password, 8 optional restore folder. With fewer than eight arguments, indexing
                // throws IndexOutOfRangeException, which the catch below reports as incomplete
                // parameters.
                parametrosBackup = new Parametros
                {
                    ServidorInstancia = args[0],
                    DatabaseBackup = args[1],
                    User = args[2],
                    Password = args[3]
                };

                // DatabaseBackup is args[1] so the direct restore reads the .bak the source backup
                // writes.
                parametrosRestore = new Parametros
                {
                    ServidorInstancia = args[4],
                    DatabaseRestore = args[5],
                    DatabaseBackup = args[1],
                    User = args[6],
                    Password = args[7]
                };

                //Caminho de destino da restauração do banco
                //Opcional
                if (args.Length > 8)
                {

                    parametrosRestore.CaminhoDestino = args[8];

                    //Verifica se o caminho de restauração termina com o caracter "\", caso não, será adicionado
                    if (!parametrosRestore.CaminhoDestino.EndsWith(@"\"))
                    {
                        // Lets RestoreDatabase append file names directly: D:\Bases becomes
                        // D:\Bases\.
                        parametrosRestore.CaminhoDestino = parametrosRestore.CaminhoDestino + @"\";
                    }
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine("\nParametros para o backup e restore da base de dados incompletos");
                Console.WriteLine(ex.Message);
                Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                Console.Error.WriteLine(ex);
                Console.Error.Close();

                return;
            }



            //Verifica se a versão do SQL do backup é igual a 8.
            //Caso seja, a aplicação deverá realizar o backup e restore em duas etapas

            backuprestore.VerificaEspacoDisponivelDisco(parametrosBackup);

            // The returned versions are not kept; each call still connects and ends the process if
            // its server cannot be reached, so both servers are checked before any backup starts.
            backuprestore.VerificaVersaoSQL(parametrosBackup);//SQL do backup SQL Server 2000
            backuprestore.VerificaVersaoSQL(parametrosRestore);//SQL da restauração SQL Server 2014+

            if (backuprestore.VerificaVersaoSQL(parametrosBackup) == 8)
            {
                //Verifica se já existe a instancia SQL2008MIGRACAO na máquina
                String[] arrSQLInstances = backuprestore.VerificaTodasInstanciasSQL();
                // Null slots from VerificaTodasInstanciasSQL never equal the instance name, so
                // they leave this flag false.
                bool sqlJaExiste = false;

                foreach (String x in arrSQLInstances)
                {
                    if (x == "SQL2008MIGRACAO")
                    {
                        sqlJaExiste = true;
                    }
                }

                if (sqlJaExiste == false)
                {
                    instalacoes.InstalarSQL2008();
                }

                // Restoring into the 2008 instance reads args[1].bak, written by the source
                // backup, and creates the database under the target name args[5].
                parametrosRestore2008 = new Parametros
                {
                    ServidorInstancia = @".\SQL2008MIGRACAO",
                    DatabaseBackup = args[1],
                    DatabaseRestore = args[5],
                    User = "sa",
                    Password = "<SA_PASSWORD>"
                };

                // The 2008 backup writes args[5].bak, which is why
                // parametrosRestore.DatabaseBackup is switched to args[5] before the final
                // restore.
                parametrosBackup2008 = new Parametros
                {
                    ServidorInstancia = @".\SQL2008MIGRACAO",
                    DatabaseBackup = args[5],
                    User = "sa",
                    Password = "<SA_PASSWORD>"
                };

                try
                {
                    Console.WriteLine("Gerando Backup da base de dados no SQL 2000");
                    backuprestore.BackupDatabase(parametrosBackup);

                    Console.WriteLine("Gerando Restore da base de dados no SQL 2008");
                    backuprestore.RestoreDatabase(parametrosRestore2008);

                    Console.WriteLine("Gerando Backup da base de dados no SQL 2008");
                    backuprestore.BackupDatabase(parametrosBackup2008);

                    Console.WriteLine("Gerando Restore da base de dados no SQL 2014");
                    parametrosRestore.DatabaseBackup = args[5];
                    backuprestore.RestoreDatabase(parametrosRestore);

                    Console.WriteLine("Desinstalando SQL Server 2008");
                    // Runs only after the target restore has succeeded; it drops args[5] from the
                    // 2008 instance and then uninstalls it.
                    instalacoes.DesinstalarSQL2008(parametrosRestore2008);
                }

                catch (Exception ex)
                {
                    // After a failure at any step, the 2008 instance stays installed, because the
                    // uninstall step is skipped.
                    Console.WriteLine("\nErro ao realizar processo de backup/restore no SQL 2000/2008");
                    Console.WriteLine(ex.Message);
                    Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                    Console.Error.WriteLine(ex);
                    Console.Error.Close();
                    return;
                }
            }
            else
            {
                if (backuprestore.VerificaVersaoSQL(parametrosBackup) == 0)
                {
                    Console.WriteLine("Erro na conexão com o servidor de backup", "Servidor inválido");
                    Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                    Console.Error.WriteLine("Unable to connect to backup server", "Invalid Server");
                    Console.Error.Close();
                    return;
                }

                //Caso seja diferente de 8, fazer backup e restore diretamente

                if (backuprestore.VerificaVersaoSQL(parametrosBackup) != 1)
                {
                    try
                    {
                        Console.WriteLine("\nIniciando processo de backup");
                        // Backup and restore have separate catch blocks so the messages show which
                        // step failed; a failed backup returns before any restore.
                        backuprestore.BackupDatabase(parametrosBackup);
                        Console.WriteLine("\nBackup finalizado com sucesso");
                    }

                    catch (Exception ex)
                    {
                        Console.WriteLine("\nErro ao realizar backup da base de dados");
                        Console.WriteLine(ex.Message);
                        Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                        Console.Error.WriteLine(ex);
                        Console.Error.Close();
                        return;
                    }

                    try
                    {
                        Console.WriteLine("\nIniciando processo de restauração da base de dados " + parametrosRestore.DatabaseRestore);
                        // Reads args[1].bak on the target server and creates args[5] at the paths
                        // RestoreDatabase picks from the target's version and CaminhoDestino.
                        backuprestore.RestoreDatabase(parametrosRestore);
                        Console.WriteLine("\nRestauração finalizada com sucesso");

                    }


                    catch (Exception ex)
                    {
                        Console.WriteLine("\nErro ao realizar restauração da base de dados");
                        Console.WriteLine(ex.Message);
                        Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                        Console.Error.WriteLine(ex);
                        Console.Error.Close();
                        return;
                    }

                }
                else
                {
                    // Reached for source major versions other than 8, 9, 10 and 12.
                    Console.WriteLine("\nVersão do SQL Server do backup não coberta pela aplicação");
                    Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                    Console.Error.WriteLine("Versão do SQL Server do backup não coberta pela aplicação");
                    Console.Error.WriteLine(DateTime.Now);
                    Console.Error.Close();
                    return;
                }
            }
            // Also reached after a logged uninstall failure, since DesinstalarSQL2008 does not
            // stop the process.
            using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
            {
                sw.WriteLine("Finalizado processo de execução do programa de Migração de Base de Dados: " + DateTime.Now.ToString());
            }
        }
    }
}
