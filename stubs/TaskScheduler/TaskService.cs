// Sustituto del Programador de tareas de Windows para Linux: no programa nada.
// Solo lo que llama ConfiguradorInstalacion; registrar una tarea escribe un fichero con sus datos
// en la carpeta TareasProgramadas bajo los datos locales de la aplicación del usuario, y borrarla lo quita.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Stands in for the Windows Task Scheduler without scheduling anything: registering writes the
    /// task's name, description, trigger and action lines to a .task file under local application
    /// data, and deleting removes that file; working directories are not saved.
    /// </summary>
    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Does nothing, whereas the library's Dispose releases its Task Scheduler connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public TriggerCollection Triggers { get; } = new TriggerCollection();

        public ActionCollection Actions { get; } = new ActionCollection();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TriggerCollection : List<DailyTrigger>
    {
    }

    public class DailyTrigger
    {
        public DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; }

        public DateTime StartBoundary { get; set; }
    }

    public class ActionCollection : List<ExecAction>
    {
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }

        public string Arguments { get; }

        public string WorkingDirectory { get; }
    }

    public class TaskFolder
    {
        static string Fichero(string nombre)
        {
            string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TareasProgramadas");
            Directory.CreateDirectory(carpeta);
            return Path.Combine(carpeta, nombre + ".task");
        }

        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var lineas = new List<string> { "Name=" + path, "Description=" + definition.RegistrationInfo.Description };
            foreach (DailyTrigger disparador in definition.Triggers)
            {
                lineas.Add("DaysInterval=" + disparador.DaysInterval.ToString(CultureInfo.InvariantCulture));
                lineas.Add("StartBoundary=" + disparador.StartBoundary.ToString("s", CultureInfo.InvariantCulture));
            }
            foreach (ExecAction accion in definition.Actions)
            {
                lineas.Add("Path=" + accion.Path);
                lineas.Add("Arguments=" + accion.Arguments);
            }
            File.WriteAllLines(Fichero(path), lineas);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            string fichero = Fichero(name);
            if (!File.Exists(fichero) && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No existe la tarea " + name, fichero);
            }
            File.Delete(fichero);
        }
    }
}
