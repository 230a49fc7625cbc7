/*
 * Runs the SQL Server Express 2008 setup program from the program's base directory to install or
 * remove a local instance, each run driven by its own .ini configuration file in that directory.
 * Installing blocks until setup exits and ends the process if the setup file is missing or
 * starting it fails. Removing first drops the restored database through BackupRestore, then runs
 * setup with the uninstall file; its errors are logged but, unlike installing, do not end the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MigracaoBase
{
    public class Instalacoes
    {
        public Parametros _parametroArquivos = new Parametros();

        /// <summary>
        /// WaitForExit holds the caller until setup returns, so the instance is installed before
        /// Main restores into it.
        /// </summary>
        public void InstalarSQL2008()
        {
            Process InstallSQL2008 = new Process();
            InstallSQL2008.StartInfo.FileName = "SQLEXPRWT_x64_ENU_2008.exe";
            // /SKIPRULES tells setup to skip the named rule check; the configuration file path is
            // absolute, built from the base directory.
            InstallSQL2008.StartInfo.Arguments = "/ConfigurationFile=" + AppDomain.CurrentDomain.BaseDirectory + "SQLEXPRWT_x64_ENU_2008_Install.ini" + " /SKIPRULES=PerfMonCounterNotCorruptedCheck";
            InstallSQL2008.StartInfo.UseShellExecute = false;

            try
            {
                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
                {
                    sw.WriteLine("Instalação do SQL 2008 iniciada: " + DateTime.Now.ToString());
                }

                // The installer's presence is checked in the base directory before starting, so a
                // missing file gives a plain message and a logged error rather than a
                // process-start exception.
                FileInfo file = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + InstallSQL2008.StartInfo.FileName);
                if (file.Exists)
                {
                    InstallSQL2008.Start();
                    InstallSQL2008.WaitForExit();

                    using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
                    {
                        sw.WriteLine("Instalação do SQL 2008 concluída: " + DateTime.Now.ToString());
                    }
                }
                else
                {
                    Console.WriteLine("Arquivo de instalação do SQL Express 2008 R2 não encontrado.");
                    Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                    Console.Error.WriteLine("Arquivo de instalação do SQL Express 2008 R2 não encontrado. Processo finalizado em: " + DateTime.Now.ToString());
                    Console.Error.Close();
                    Environment.Exit(0);
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine("Erro na instalação do SQL 2008 \n" + ex.Message);
                Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                Console.Error.WriteLine(ex);
                Console.Error.Close();
                Environment.Exit(0);
            }
        }

        public void DesinstalarSQL2008(Parametros parametro)
        {
            Process UninstallSQL2008 = new Process();
            UninstallSQL2008.StartInfo.FileName = "SQLEXPRWT_x64_ENU_2008.exe";
            UninstallSQL2008.StartInfo.Arguments = "/ConfigurationFile=" + AppDomain.CurrentDomain.BaseDirectory + "SQLEXPRWT_x64_ENU_2008_Uninstall.ini" + " /SKIPRULES=PerfMonCounterNotCorruptedCheck";
            UninstallSQL2008.StartInfo.UseShellExecute = false;
            BackupRestore backuprestore = new BackupRestore();

            try
            {
                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
                {
                    sw.WriteLine("Desinstalação do SQL 2008 iniciada: " + DateTime.Now.ToString());
                }

                // The database is dropped before uninstalling; if the drop fails, RemoveDatabase
                // ends the process itself and the uninstall never runs.
                backuprestore.RemoveDatabase(parametro);
                UninstallSQL2008.Start();
                UninstallSQL2008.WaitForExit();

                using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Log.log", true))
                {
                    sw.WriteLine("Desinstalação do SQL 2008 concluída: " + DateTime.Now.ToString());
                }
            }

            catch (Exception ex)
            {
                // With no Environment.Exit here, Main continues after a failed uninstall and
                // writes its closing log line.
                Console.WriteLine("Erro na desinstalação do SQL 2008 \n" + ex.Message);
                Console.SetError(new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "MigracaoBase_Error.log"));
                Console.Error.WriteLine(ex);
                Console.Error.Close();
            }
        }
    }
}
