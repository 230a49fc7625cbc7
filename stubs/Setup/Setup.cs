// Stand-in for the SQL Server 2008 Express setup program (SQLEXPRWT_x64_ENU_2008.exe), which
// can't be had here. It reads the [OPTIONS] of the file named by /ConfigurationFile= and, for
// ACTION Install, creates the instance INSTANCENAME (major version 10, login sa with SAPWD) in the
// SMO stand-in's layout and registers it; for ACTION Uninstall it removes both.
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace SqlSetup
{
    internal static class Setup
    {
        private static void Main(string[] args)
        {
            const string arquivo = "/ConfigurationFile=";
            var opcoes = Instance.Read(args.First(a => a.StartsWith(arquivo)).Substring(arquivo.Length)).ToDictionary(v => v.Key, v => v.Value);
            string instancia = opcoes["INSTANCENAME"];

            using (RegistryKey nomes = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                if (opcoes["ACTION"] == "Install")
                {
                    Instance.Create(@".\" + instancia, 10, "sa", opcoes["SAPWD"]);
                    nomes.SetValue(instancia, "MSSQL10_50." + instancia);
                }
                else if (opcoes["ACTION"] == "Uninstall")
                {
                    Directory.Delete(Instance.Folder(@".\" + instancia), true);
                    nomes.DeleteValue(instancia, false);
                }
            }
        }
    }
}
