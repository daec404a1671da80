// Sustituto del anfitrión del instalador (Windows Installer / InstallUtil) para Linux.
// Carga el ejecutable, crea cada Installer con [RunInstaller(true)], le da un Context con los
// parámetros /CLAVE=valor y llama a Install y Commit con un mismo estado; con /u, a Uninstall.
// Uso: mono Instalador.exe <programa.exe> [/u] /TARGETDIR=<dir>// /INPUT_SERVER=... /HAS_OEM=true|false ...
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace Instalador
{
    static class Program
    {
        static void Main(string[] args)
        {
            Assembly programa = Assembly.LoadFrom(args[0]);
            bool desinstalar = args.Contains("/u");
            var tipos = programa.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t)
                && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            foreach (Type tipo in tipos)
            {
                var instalador = (Installer)Activator.CreateInstance(tipo);
                instalador.Context = new InstallContext();
                foreach (string argumento in args.Skip(1).Where(a => a.StartsWith("/") && a.Contains("=")))
                {
                    int igual = argumento.IndexOf('=');
                    instalador.Context.Parameters[argumento.Substring(1, igual - 1)] = argumento.Substring(igual + 1);
                }
                var estado = new Hashtable();
                if (desinstalar)
                {
                    instalador.Uninstall(estado);
                }
                else
                {
                    instalador.Install(estado);
                    instalador.Commit(estado);
                }
                Console.WriteLine((desinstalar ? "Desinstalado: " : "Instalado: ") + tipo.FullName);
            }
        }
    }
}
