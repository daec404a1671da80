/*
 * Runs the installer against a temporary home folder and a SQL Server on a local port backed by a
 * file in that folder. It then checks the settings written, the scheduled task file, the event
 * folder and rows in three lsys tables. One test installs with has_oem true, installs again and
 * uninstalls with /u. The other installs with has_oem false and no database name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace ExportadorPlanContable.Tests
{
    public class InstaladorTests
    {
        /// <summary>
        /// This is the task file the installer writes under the home's TareasProgramadas folder,
        /// and both tests look for it.
        /// </summary>
        const string Tarea = "Alvilia facturador - importador de facturas.task";

        /// <summary>
        /// The cast takes the first column of each row as a string and throws InvalidCastException
        /// if the value is not a string.
        /// </summary>
        static string[] Columna(int puerto, string sql)
        {
            return Entorno.Filas(puerto, sql).Select(f => (string)f[0]).ToArray();
        }

        [Fact]
        public void InstalaConModuloOemYDesinstala()
        {
            string casa = Entorno.DirectorioTemporal();
            using (var sql = Sustituto.SqlServer(Path.Combine(casa, "sage.db")))
            {
                string destino = Entorno.CopiaPrograma();
                // Only the test creates this empty file, so the uninstall check at the end shows
                // that it clears the folder beyond what was installed.
                string temporal = Path.Combine(destino, "x.tmp");
                File.WriteAllText(temporal, "");

                Entorno.Instala(destino, casa, Entorno.ParametrosInstalacion(destino, sql.Puerto, "clave-api", "true"));

                var ajustes = Entorno.Ajustes(destino);
                // The server is stored as "host,port", the SQL Server form for a port that is not
                // the default.
                Assert.Equal("127.0.0.1," + sql.Puerto, ajustes["server"]);
                Assert.Equal("SAGE", ajustes["database"]);
                Assert.Equal(Entorno.Usuario, ajustes["user"]);
                Assert.Equal(Entorno.Clave, ajustes["pass"]);
                Assert.Equal("clave-api", ajustes["api_key"]);
                Assert.Equal("true", ajustes["has_oem"]);
                Assert.True(Directory.Exists(Path.Combine(casa, "eventos", "Alvilia facturador")));
                string tarea = Path.Combine(casa, "TareasProgramadas", Tarea);
                string[] lineas = File.ReadAllLines(tarea);
                Assert.Contains("DaysInterval=1", lineas);
                // The expected start is today at 07:40:00, written as yyyy-MM-ddTHH:mm:ss by the
                // invariant "s" format.
                Assert.Contains("StartBoundary=" + DateTime.Today.AddHours(7).AddMinutes(40).ToString("s", CultureInfo.InvariantCulture), lineas);
                Assert.Contains("Path=" + destino + "/ExportadorPlanContable.exe", lineas);
                Assert.Contains("Arguments=import facturas", lineas);

                // Una segunda instalación no repite las variables de Sage.
                Entorno.Instala(destino, casa, Entorno.ParametrosInstalacion(destino, sql.Puerto, "clave-api", "true"));
                string[] variables = { "ApliBatchId", "ApliBatchRunId" };
                // Exactly these two names must appear in each of the three tables. If they were
                // inserted again, each query would return four entries instead of two.
                Assert.Equal(variables, Columna(sql.Puerto, "SELECT sysId FROM lsysCampos ORDER BY sysId"));
                Assert.Equal(variables, Columna(sql.Puerto, "SELECT sysNombre FROM lsysVarApli ORDER BY sysNombre"));
                Assert.Equal(variables, Columna(sql.Puerto, "SELECT sysItem FROM lsysIni WHERE sysUsuario = 999 AND sysSeccion = 'VarApli' ORDER BY sysItem"));

                // The target folder is passed with a trailing "//", so uninstall must resolve it
                // to the same folder.
                Entorno.Instala(destino, casa, "/u", "/TARGETDIR=" + destino + "//");

                Assert.False(File.Exists(temporal));
                Assert.False(File.Exists(tarea));
                Assert.False(Directory.Exists(Path.Combine(casa, "eventos", "Alvilia facturador")));
            }
        }

        [Fact]
        public void InstalaSinModuloOemNoProgramaTareaNiTocaSage()
        {
            string casa = Entorno.DirectorioTemporal();
            using (var sql = Sustituto.SqlServer(Path.Combine(casa, "sage.db")))
            {
                string destino = Entorno.CopiaPrograma();

                // Sin base de datos: los ajustes guardan el usuario y la contraseña dados.
                Entorno.Instala(destino, casa, Entorno.ParametrosInstalacion(destino, sql.Puerto, "clave-api", "false")
                    .Select(p => p == "/INPUT_DATABASE=SAGE" ? "/INPUT_DATABASE=" : p).ToArray());

                var ajustes = Entorno.Ajustes(destino);
                Assert.Equal("127.0.0.1," + sql.Puerto, ajustes["server"]);
                Assert.Equal(Entorno.Usuario, ajustes["user"]);
                Assert.Equal(Entorno.Clave, ajustes["pass"]);
                Assert.Equal("false", ajustes["has_oem"]);
                Assert.False(File.Exists(Path.Combine(casa, "TareasProgramadas", Tarea)));
                Assert.Empty(Entorno.Filas(sql.Puerto, "SELECT sysId FROM lsysCampos"));
                Assert.Empty(Entorno.Filas(sql.Puerto, "SELECT sysNombre FROM lsysVarApli"));
                // This query has no filter, so any row in lsysIni fails the test, not just the
                // VarApli rows.
                Assert.Empty(Entorno.Filas(sql.Puerto, "SELECT sysItem FROM lsysIni"));
            }
        }
    }
}
