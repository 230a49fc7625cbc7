/*
 * Holds one connection's settings, the database names and an optional restore folder, passed
 * between Main, BackupRestore and Instalacoes.
 */
using System;

namespace MigracaoBase
{
    public class Parametros
    {
        public String DatabaseBackup { get; set; }
        public String DatabaseRestore { get; set; }
        public String Instancia { get; set; }
        public String Password { get; set; }
        public String User { get; set; }
        public String ServidorInstancia { get; set; }
        public String DataLocation { get; set; }
        public String CrescenteLocation { get; set; }
        public String TemporarioLocation { get; set; }
        public String FatoLocation { get; set; }
        public String LogLocation { get; set; }
        /// <summary>
        /// Restore folder; Main makes it end with a backslash, and null or empty means the server's
        /// DATA folder.
        /// </summary>
        public String CaminhoDestino { get; set; }
    }
}
