using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace ExportadorPlanContable.Tests
{
    // Lo que comparten las pruebas: dónde está lo compilado, copias del programa, procesos y sustitutos.
    // Cada prueba usa un directorio "casa": su registro de eventos de Mono en casa/eventos y sus datos
    // de aplicación (XDG_DATA_HOME, donde el sustituto del Programador de tareas deja las tareas) en casa.
    static class Entorno
    {
        public static readonly string Raiz = BuscaRaiz();
#if DEBUG
        public const string Configuracion = "Debug";
#else
        public const string Configuracion = "Release";
#endif
        public static readonly string Programa = Path.Combine(Raiz, "src", "bin", Configuracion, "net48");
        public const string Usuario = "logic";
        public const string Clave = "secreto";

        static string BuscaRaiz()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ExportadorPlanContable.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public static string DirectorioTemporal()
        {
            string dir = Path.Combine(Path.GetTempPath(), "alvilia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Copia el programa compilado con su .exe.config a un directorio propio de la prueba.
        public static string CopiaPrograma()
        {
            string destino = DirectorioTemporal();
            foreach (string fichero in Directory.GetFiles(Programa))
            {
                File.Copy(fichero, Path.Combine(destino, Path.GetFileName(fichero)));
            }
            return destino;
        }

        public static string Config(string dir)
        {
            return Path.Combine(dir, "ExportadorPlanContable.exe.config");
        }

        public static Dictionary<string, string> Ajustes(string dir)
        {
            return XDocument.Load(Config(dir)).Descendants("setting").ToDictionary(s => s.Attribute("name").Value, s => s.Element("value").Value);
        }

        // Ejecuta el programa con mono; devuelve su salida.
        public static string Ejecuta(string dir, string casa, params string[] args)
        {
            return Proceso("mono", casa, new[] { Path.Combine(dir, "ExportadorPlanContable.exe") }.Concat(args).ToArray());
        }

        // Instala (o con /u desinstala) el programa de dir con el sustituto del anfitrión del instalador.
        public static string Instala(string dir, string casa, params string[] parametros)
        {
            string instalador = Path.Combine(Raiz, "stubs", "Instalador", "bin", Configuracion, "net48", "Instalador.exe");
            return Proceso("mono", casa, new[] { instalador, Path.Combine(dir, "ExportadorPlanContable.exe") }.Concat(parametros).ToArray());
        }

        public static string[] ParametrosInstalacion(string destino, int puertoSql, string claveApi, string hasOem)
        {
            return new[]
            {
                "/TARGETDIR=" + destino + "//", "/INPUT_SERVER=127.0.0.1," + puertoSql, "/INPUT_DATABASE=SAGE",
                "/INPUT_USERDB=" + Usuario, "/INPUT_PASSDB=" + Clave, "/INPUT_CLAVE_API=" + claveApi, "/HAS_OEM=" + hasOem
            };
        }

        public static string Proceso(string programa, string casa, params string[] args)
        {
            var info = new ProcessStartInfo(programa, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(casa, "eventos");
            info.EnvironmentVariables["XDG_DATA_HOME"] = casa;
            using (Process proceso = Process.Start(info))
            {
                var error = proceso.StandardError.ReadToEndAsync();
                string salida = proceso.StandardOutput.ReadToEnd();
                if (!proceso.WaitForExit(120000))
                {
                    proceso.Kill();
                    throw new TimeoutException(programa + " no terminó");
                }
                return salida + error.Result;
            }
        }

        // Texto de todas las entradas del registro de eventos escritas en casa.
        public static string Eventos(string casa)
        {
            string registro = Path.Combine(casa, "eventos");
            if (!Directory.Exists(registro))
            {
                return string.Empty;
            }
            return string.Join("\n", Directory.GetFiles(registro, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public static int PuertoLibre()
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return puerto;
        }

        public static List<object[]> Filas(int puerto, string sql)
        {
            var filas = new List<object[]>();
            using (var conexion = new SqlConnection($"Server=127.0.0.1,{puerto};Database=SAGE;User Id={Usuario};Password={Clave};"))
            {
                conexion.Open();
                using (SqlDataReader lector = new SqlCommand(sql, conexion).ExecuteReader())
                {
                    while (lector.Read())
                    {
                        object[] fila = new object[lector.FieldCount];
                        lector.GetValues(fila);
                        filas.Add(fila);
                    }
                }
            }
            return filas;
        }
    }

    // Un sustituto de stubs/ (net10.0) en marcha en un puerto libre de 127.0.0.1.
    sealed class Sustituto : IDisposable
    {
        readonly Process proceso;

        public int Puerto { get; }

        Sustituto(string nombre, params string[] args)
        {
            Puerto = Entorno.PuertoLibre();
            string dll = Path.Combine(Entorno.Raiz, "stubs", nombre, "bin", Entorno.Configuracion, "net10.0", nombre + ".dll");
            var info = new ProcessStartInfo("dotnet", string.Join(" ", new[] { dll, Puerto.ToString() }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            proceso = Process.Start(info);
            // La primera línea dice que ya escucha.
            proceso.StandardOutput.ReadLine();
        }

        public static Sustituto SqlServer(string baseDatos)
        {
            return new Sustituto("SqlServer", baseDatos, Entorno.Usuario, Entorno.Clave);
        }

        public static Sustituto Invoicer(string claveApi, string datos)
        {
            return new Sustituto("Invoicer", claveApi, datos);
        }

        public void Dispose()
        {
            if (!proceso.HasExited)
            {
                proceso.Kill();
                proceso.WaitForExit();
            }
            proceso.Dispose();
        }
    }
}
