/*
 * Runs the built MigracaoBase.exe in a child mono process against server instances that
 * CriarServidor lays out as folders under SqlServer, then checks its console output, the part of
 * MigracaoBase_Log.log the run added, MigracaoBase_Error.log, and the restored files and .db
 * entries. All tests use the same build folder, log files and registry key, so each builds the
 * instances it needs before running. Rodar clears the error log first, so ErroLog reflects only
 * the latest run.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MigracaoBase.Tests
{
    /// <summary>
    /// Starts the built MigracaoBase.exe under Mono from its build folder, as a user does. The tests
    /// share that folder, its logs and the registry, so they stay in this one class and run in turn.
    /// </summary>
    public class MigracaoTests
    {
        /// <summary>
        /// Swaps the test project's path segment for "src", so a base directory of
        /// .../tests/MigracaoBase.Tests/bin/Debug/ becomes .../src/bin/Debug/, the program's build
        /// folder.
        /// </summary>
        private static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "MigracaoBase.Tests"), "src");
        private static readonly string Destino = Path.Combine(Pasta, "SqlServer", "SRV12");
        /// <summary>
        /// The order matters: the .mdf comes first because the primary data file must lead the .db
        /// entry, and VerificarMigrada compares source and restored files by position in this
        /// array.
        /// </summary>
        private static readonly string[] Sufixos = { ".mdf", "_Crescente.ndf", "_Temporario.ndf", "_Fato.ndf", "_log.ldf" };
        private const string Instancias = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        private const string Instancia2008 = "SQL2008MIGRACAO";

        /// <summary>Runs a command line of the build folder; returns its output and what it added to the log.</summary>
        private static (string saida, string log) Rodar(string linha)
        {
            string log = Path.Combine(Pasta, "MigracaoBase_Log.log");
            // Records the log's length before the run, so that only the text this run appended is
            // returned.
            int inicio = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            // Deleting the error log here means ErroLog shows only this run's errors; File.Delete
            // does nothing when the file is absent.
            File.Delete(Path.Combine(Pasta, "MigracaoBase_Error.log"));
            var info = new ProcessStartInfo("mono", linha) { WorkingDirectory = Pasta, UseShellExecute = false, RedirectStandardOutput = true };
            // Makes Mono accept backslash paths and case-insensitive file names, as on Windows.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var processo = Process.Start(info))
            {
                // Reads all output before WaitForExit, so a full output pipe cannot block the
                // child process.
                string saida = processo.StandardOutput.ReadToEnd();
                processo.WaitForExit();
                return (saida, File.Exists(log) ? File.ReadAllText(log).Substring(inicio) : "");
            }
        }

        /// <summary>
        /// Throws if the last run wrote no error log, since Rodar deletes it beforehand.
        /// </summary>
        private static string ErroLog => File.ReadAllText(Path.Combine(Pasta, "MigracaoBase_Error.log"));

        /// <summary>Makes an empty instance with login sa and password "Senha" + version, and a five-file database when one is named.</summary>
        private static string[] CriarServidor(string servidor, int versao, string database = null)
        {
            string pasta = Path.Combine(Pasta, "SqlServer", servidor);
            if (Directory.Exists(pasta))
            {
                // Removes any earlier instance so databases left by a previous test do not appear
                // in its list.
                Directory.Delete(pasta, true);
            }
            // Source files sit in an "origem" subfolder, so their paths differ from every place a
            // restore writes to.
            Directory.CreateDirectory(Path.Combine(pasta, "origem"));
            // The password follows the version, e.g. version 10 gives Senha10, which is the
            // password the command lines pass.
            File.WriteAllLines(Path.Combine(pasta, "server.txt"), new[] { "version=" + versao, "user=sa", "password=Senha" + versao });
            if (database == null)
            {
                return null;
            }
            string[] arquivos = Sufixos.Select(s => Path.Combine(pasta, "origem", database + s)).ToArray();
            foreach (string arquivo in arquivos)
            {
                // Each file's content includes its own name, so the byte comparison catches files
                // that were swapped during the restore.
                File.WriteAllText(arquivo, "conteudo de " + Path.GetFileName(arquivo));
            }
            // The logical name is the file name without its extension, e.g. Vendas_log for
            // Vendas_log.ldf.
            File.WriteAllLines(Path.Combine(pasta, database + ".db"), arquivos.Select(a => Path.GetFileNameWithoutExtension(a) + "=" + a));
            return arquivos;
        }

        /// <summary>The target holds the database with the source files' bytes under the new names in pasta, and no .bak is left.</summary>
        private static void VerificarMigrada(string[] origem, string pasta, string database)
        {
            string[] restaurados = Sufixos.Select(s => Path.Combine(pasta, database + s)).ToArray();
            for (int i = 0; i < origem.Length; i++)
            {
                Assert.Equal(File.ReadAllBytes(origem[i]), File.ReadAllBytes(restaurados[i]));
            }
            // Requires the .db entry to list the restored paths, after GetFullPath normalisation,
            // in Sufixos order.
            Assert.Equal(restaurados, File.ReadAllLines(Path.Combine(Destino, database + ".db")).Select(l => Path.GetFullPath(l.Split('=')[1])));
            // No .bak file may remain in the build folder after the migration.
            Assert.Empty(Directory.GetFiles(Pasta, "*.bak"));
        }

        private static bool InstanciaRegistrada()
        {
            using (RegistryKey chave = Registry.LocalMachine.OpenSubKey(Instancias))
            {
                // OpenSubKey gives null when the key is missing, and "== true" turns that into
                // false.
                return chave?.GetValueNames().Contains(Instancia2008) == true;
            }
        }

        /// <summary>Runs a test with SQL2008MIGRACAO unregistered and absent, then puts the registry back as it was.</summary>
        private static void SemInstancia2008(Action teste)
        {
            object valor;
            using (RegistryKey chave = Registry.LocalMachine.CreateSubKey(Instancias))
            {
                // Saves the previous value (null if it was not set) so the finally block can put
                // it back.
                valor = chave.GetValue(Instancia2008);
                chave.DeleteValue(Instancia2008, false);
                // Flushes so that the child process sees the deletion.
                chave.Flush();
            }
            string pasta = Path.Combine(Pasta, "SqlServer", Instancia2008);
            if (Directory.Exists(pasta))
            {
                Directory.Delete(pasta, true);
            }
            try
            {
                teste();
            }
            finally
            {
                using (RegistryKey chave = Registry.LocalMachine.CreateSubKey(Instancias))
                {
                    // The value was not set before the test, so any value the test created is
                    // removed.
                    if (valor == null)
                    {
                        chave.DeleteValue(Instancia2008, false);
                    }
                    else
                    {
                        chave.SetValue(Instancia2008, valor);
                    }
                    // Mono writes registry changes later unless flushed.
                    chave.Flush();
                }
            }
        }

        [Fact]
        public void MigraBaseDiretamenteParaAPastaDataEParaAPastaInformada()
        {
            // Runs three migrations into SRV12: the first restores to the DATA folder under the
            // target instance, the second to a folder named on the command line, and the third
            // comes from a version 9 source.
            string[] origem = CriarServidor("SRV10", 10, "Vendas");
            CriarServidor("SRV12", 12);

            var execucao = Rodar("MigracaoBase.exe SRV10 Vendas sa Senha10 SRV12 VendasNova sa Senha12");
            Assert.Contains("Restauração finalizada com sucesso", execucao.saida);
            Assert.Contains("Finalizado restore da base de dados", execucao.log);
            VerificarMigrada(origem, Path.Combine(Destino, "DATA"), "VendasNova");

            string restaurada = Path.Combine(Pasta, "restaurada");
            Rodar("MigracaoBase.exe SRV10 Vendas sa Senha10 SRV12 VendasPasta sa Senha12 " + restaurada);
            VerificarMigrada(origem, restaurada, "VendasPasta");

            string[] origem9 = CriarServidor("SRV9", 9, "Vendas");
            Rodar("MigracaoBase.exe SRV9 Vendas sa Senha9 SRV12 DaVersao9 sa Senha12");
            VerificarMigrada(origem9, Path.Combine(Destino, "DATA"), "DaVersao9");
        }

        /// <summary>
        /// Each row gives the arguments, the message expected on the console, and the text expected
        /// in the error log. The rows cover too few arguments, a wrong target password, a missing
        /// source database and source version 11.
        /// </summary>
        [Theory]
        [InlineData("SRV10 Vendas sa", "Parametros para o backup e restore da base de dados incompletos", "IndexOutOfRangeException")]
        [InlineData("SRV10 Vendas sa Senha10 SRV12 VendasNova sa errada", "Falha ao conectar na base de dados", "Falha ao conectar na base de dados")]
        [InlineData("SRV10 Nada sa Senha10 SRV12 VendasNova sa Senha12", "Erro ao realizar verificação do espaço em disco", "Erro ao realizar verificação do espaço em disco")]
        [InlineData("SRV11 Vendas sa Senha11 SRV12 VendasNova sa Senha12", "Versão do SQL Server do backup não coberta pela aplicação", "Versão do SQL Server do backup não coberta pela aplicação")]
        public void EntradaInvalidaTerminaSemMigrarEComErroNoLog(string argumentos, string mensagem, string erro)
        {
            // All three servers are built for every row, so the arguments are the only thing that
            // changes between rows.
            CriarServidor("SRV10", 10, "Vendas");
            CriarServidor("SRV11", 11, "Vendas");
            CriarServidor("SRV12", 12);

            Assert.Contains(mensagem, Rodar("MigracaoBase.exe " + argumentos).saida);
            Assert.Contains(erro, ErroLog);
            // No row may leave the target database registered in SRV12.
            Assert.False(File.Exists(Path.Combine(Destino, "VendasNova.db")));
        }

        [Fact]
        public void MigraBaseDaVersao8PelaInstanciaSQL2008MIGRACAO()
        {
            // A version 8 source makes the program install SQL2008MIGRACAO, migrate through it,
            // and then uninstall it. The instance folder and the registry value must both be gone
            // afterwards.
            SemInstancia2008(() =>
            {
                string[] origem = CriarServidor("SRV8", 8, "Antiga");
                CriarServidor("SRV12", 12);

                var execucao = Rodar("MigracaoBase.exe SRV8 Antiga sa Senha8 SRV12 Nova sa Senha12");
                VerificarMigrada(origem, Path.Combine(Destino, "DATA"), "Nova");
                Assert.False(Directory.Exists(Path.Combine(Pasta, "SqlServer", Instancia2008)));
                Assert.False(InstanciaRegistrada());
                Assert.Contains("Instalação do SQL 2008 concluída", execucao.log);
                Assert.Contains("Desinstalação do SQL 2008 concluída", execucao.log);
            });
        }

        [Fact]
        public void InstanciaSQL2008MIGRACAOJaInstaladaNaoEInstaladaDeNovo()
        {
            SemInstancia2008(() =>
            {
                string[] origem = CriarServidor("SRV8", 8, "Antiga");
                CriarServidor("SRV12", 12);
                // Installs the instance beforehand by running the setup program with the install
                // configuration. The later migration must then log no install start.
                Rodar("SQLEXPRWT_x64_ENU_2008.exe /ConfigurationFile=" + Path.Combine(Pasta, "SQLEXPRWT_x64_ENU_2008_Install.ini"));
                Assert.True(InstanciaRegistrada());

                var execucao = Rodar("MigracaoBase.exe SRV8 Antiga sa Senha8 SRV12 Nova sa Senha12");
                VerificarMigrada(origem, Path.Combine(Destino, "DATA"), "Nova");
                Assert.DoesNotContain("Instalação do SQL 2008 iniciada", execucao.log);
            });
        }

        [Fact]
        public void SemOProgramaDeInstalacaoOProcessoTermina()
        {
            string setup = Path.Combine(Pasta, "SQLEXPRWT_x64_ENU_2008.exe");
            SemInstancia2008(() =>
            {
                CriarServidor("SRV8", 8, "Antiga");
                CriarServidor("SRV12", 12);
                // Hides the setup program. The finally block moves it back even if the assertion
                // fails, before SemInstancia2008 restores the registry.
                File.Move(setup, setup + ".ausente");
                try
                {
                    Assert.Contains("Arquivo de instalação do SQL Express 2008 R2 não encontrado.", Rodar("MigracaoBase.exe SRV8 Antiga sa Senha8 SRV12 Nova sa Senha12").saida);
                }
                finally
                {
                    File.Move(setup + ".ausente", setup);
                }
                Assert.Contains("Arquivo de instalação do SQL Express 2008 R2 não encontrado.", ErroLog);
                // The error must stop the run before anything is restored to the target.
                Assert.False(File.Exists(Path.Combine(Destino, "Nova.db")));
            });
        }
    }
}
