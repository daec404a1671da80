using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ExportadorPlanContable.Tests
{
    // Lo que comparten las pruebas: dónde está lo compilado, copias del programa y procesos.
    static class Entorno
    {
        public static readonly string Raiz = BuscaRaiz();
#if DEBUG
        public const string Configuracion = "Debug";
#else
        public const string Configuracion = "Release";
#endif
        public static readonly string Programa = Path.Combine(Raiz, "src", "bin", Configuracion, "net48");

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

        // Ejecuta el programa con mono y el registro de eventos de fichero de Mono; devuelve la salida.
        public static string Ejecuta(string dir, string registro, params string[] args)
        {
            return Proceso("mono", registro, new[] { Path.Combine(dir, "ExportadorPlanContable.exe") }.Concat(args).ToArray());
        }

        public static string Proceso(string programa, string registro, params string[] args)
        {
            var info = new ProcessStartInfo(programa, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + registro;
            using (Process proceso = Process.Start(info))
            {
                var error = proceso.StandardError.ReadToEndAsync();
                string salida = proceso.StandardOutput.ReadToEnd();
                Assert(proceso.WaitForExit(120000), programa + " no terminó");
                return salida + error.Result;
            }
        }

        // Texto de todas las entradas del registro de eventos escritas en ese directorio.
        public static string Eventos(string registro)
        {
            if (!Directory.Exists(registro))
            {
                return string.Empty;
            }
            return string.Join("\n", Directory.GetFiles(registro, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        static void Assert(bool condicion, string mensaje)
        {
            if (!condicion)
            {
                throw new TimeoutException(mensaje);
            }
        }
    }
}
