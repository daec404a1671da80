/*
 * Installer whose Commit step writes the installer parameters into the application's .config and
 * registers an event log source. When HAS_OEM is true, it also schedules a daily import task and
 * seeds variable rows in the target SQL Server database. Every step reads Context.Parameters
 * (INPUT_SERVER, INPUT_DATABASE, INPUT_USERDB, INPUT_PASSDB, INPUT_CLAVE_API, HAS_OEM, TARGETDIR),
 * so these must be passed as custom action data. Uninstall removes the .tmp files, the task and
 * the event log but not the database rows. Errors in either phase are shown in a message box and
 * answered with base.Rollback instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Configuration.Install;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Data.SqlClient;
using Microsoft.Win32.TaskScheduler;
using System.Diagnostics;

namespace ExportadorPlanContable
{
    [RunInstaller(true)]
    public partial class ConfiguradorInstalacion : System.Configuration.Install.Installer
    {

        /// <summary>
        /// The create and remove methods share these names, so the task name must stay identical in
        /// both. The source and log use the same string, so the source is registered inside a log
        /// of its own name.
        /// </summary>
        private readonly string taskNameImportFacturas = "Alvilia facturador - importador de facturas";
        private readonly string defaultLogName = "Alvilia facturador";
        private readonly string defaultSourceName = "Alvilia facturador";
        public ConfiguradorInstalacion()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        /// <summary>
        /// Runs after base.Commit in this order: event source, config file, scheduled task,
        /// database rows. A failure skips the remaining steps, shows the exception text and calls
        /// base.Rollback. The exception is not rethrown, so Commit returns normally, and nothing in
        /// this class reverses steps that already succeeded.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            try
            {
                createApplicationEventLog();
                AddConfigurationFileDetails();
                createTaskAlvilia();
                setVarApplis();
            }
            catch (Exception installException)
            {
                MessageBox.Show("Error durante la configuración de la aplicación. Por favor, póngase en contacto con el" +
                    " servicio de soporte de Alvilia." + installException.ToString());
                base.Rollback(savedState);
            }
        }

        /// <summary>
        /// When HAS_OEM parses as true (bool.Parse ignores case), connects with SQL Server
        /// authentication using the installer credentials. In one transaction it adds the
        /// ApliBatchId and ApliBatchRunId entries to lsysCampos, lsysVarApli and lsysIni. A missing
        /// or non-boolean HAS_OEM makes bool.Parse throw, which Commit reports and rolls back.
        /// </summary>
        private void setVarApplis()
        {
            string hasOem = Context.Parameters["HAS_OEM"];
            try
            {
                string cServer = Context.Parameters["INPUT_SERVER"];
                string cBBDD = Context.Parameters["INPUT_DATABASE"];
                string cUser = Context.Parameters["INPUT_USERDB"];
                string cPass = Context.Parameters["INPUT_PASSDB"];
                if (bool.Parse(hasOem))
                {
                    var connectionBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = cServer ?? "",
                        InitialCatalog = cBBDD ?? "",
                        UserID = cUser ?? "",
                        Password = cPass ?? ""
                    };
                    using (var oCon = new SqlConnection(connectionBuilder.ConnectionString))
                    {
                        oCon.Open();

                        using (SqlTransaction transaction = oCon.BeginTransaction())
                        {
                            try
                            {
                                using (var oCmd = new SqlCommand(string.Empty, oCon, transaction))
                                {
                                    oCmd.CommandTimeout = 30;
                                    // Every INSERT is guarded by IF NOT EXISTS, so running the
                                    // installer again adds only missing rows and leaves existing
                                    // ones unchanged. The lsysIni rows are keyed to sysUsuario 999
                                    // and sysGrupo 0, with initial content 1 for both variables.
                                    oCmd.CommandText = $@" BEGIN
                                                    IF NOT EXISTS (SELECT 1 FROM lsysCampos WHERE sysId = 'ApliBatchId')
                                                    BEGIN
                                                        INSERT INTO lsysCampos ([sysId], [sysTipoTab], [sysLongitud], [sysNulo], [sysRotulo], [sysAplicacion], [sysConfigurable], [sysDeUsuario], [sysModificado], [sysCampoLibre])
                                                        VALUES ('ApliBatchId', 4, 4, 0,'ApliBatchId', 'ENT', 1, 0, 0, 0);
	                                                END
                                                    IF NOT EXISTS (SELECT 1 FROM lsysCampos WHERE sysId = 'ApliBatchRunId')
	                                                BEGIN 
	                                                    INSERT INTO lsysCampos ([sysId], [sysTipoTab], [sysLongitud], [sysNulo], [sysRotulo], [sysAplicacion], [sysConfigurable], [sysDeUsuario], [sysModificado], [sysCampoLibre])
	                                                    VALUES ('ApliBatchRunId', 4, 4, 0,'ApliBatchRunId', 'ENT', 1, 0, 0, 0);
	                                                END 
                                                    IF NOT EXISTS (SELECT 1 FROM lsysVarApli WHERE sysNombre = 'ApliBatchId')
	                                                BEGIN 
		                                                INSERT INTO lsysVarApli ([sysNombre],[sysPersistente],[sysVisible],[sysConfigurable],[sysDeUsuario],[sysModificado],[sysCampoSeguro]) 
		                                                VALUES ('ApliBatchId',-1 , -1, 0, -1, 0, 0);
	                                                END
                                                    IF NOT EXISTS (SELECT 1 FROM lsysVarApli WHERE sysNombre = 'ApliBatchRunId')
	                                                BEGIN 
		                                                INSERT INTO lsysVarApli ([sysNombre],[sysPersistente],[sysVisible],[sysConfigurable],[sysDeUsuario],[sysModificado],[sysCampoSeguro]) 
		                                                VALUES ('ApliBatchRunId',-1 , -1, 0, -1, 0, 0);
	                                                END
                                                    IF NOT EXISTS (SELECT 1 FROM lsysIni WHERE sysUsuario = 999 AND sysGrupo = 0 AND sysFicheroIni = 'General' AND sysSeccion = 'VarApli' AND sysItem = 'ApliBatchId')
	                                                BEGIN 
		                                                INSERT INTO lsysIni ([sysUsuario], [sysGrupo], [sysFicheroIni], [sysSeccion], [sysItem], [sysContenidoIni])
		                                                VALUES (999,0, 'General', 'VarApli', 'ApliBatchId', 1);
	                                                END
                                                	IF NOT EXISTS (SELECT 1 FROM [lsysIni] WHERE sysUsuario = 999 AND sysGrupo = 0 AND sysFicheroIni = 'General' AND sysSeccion = 'VarApli' AND sysItem = 'ApliBatchRunId')
                                                    BEGIN
		                                                INSERT INTO lsysIni ([sysUsuario], [sysGrupo], [sysFicheroIni], [sysSeccion], [sysItem], [sysContenidoIni])
		                                                VALUES (999,0, 'General', 'VarApli', 'ApliBatchRunId', 1);
	                                                END
                                                END";
                                    oCmd.ExecuteNonQuery();
                                }


                                // Committed only after the whole batch succeeds. On any exception
                                // the catch rolls the transaction back and rethrows, so Commit
                                // still sees the failure.
                                transaction.Commit();
                            }
                            catch (Exception)
                            {
                                transaction.Rollback();
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// base.Uninstall runs only when savedState is non-null, but the cleanup below runs either
        /// way. A failure stops the later cleanup steps and, as in Commit, is shown and followed by
        /// base.Rollback rather than rethrown.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            if (savedState != null)
            {
                base.Uninstall(savedState);
            }
            try
            {
                cleanUnWantedFiles();
                removeTaskAlvilia();
                removeApplicationEventLog();
            }
            catch (Exception installException)
            {
                MessageBox.Show("Error durante la desinstalación de la aplicación. Por favor, póngase en contacto con el" +
                    " servicio de soporte de Alvilia." + installException.ToString());
                base.Rollback(savedState);
            }
        }


        /// <summary>
        /// Deletes files matching *.tmp directly in TARGETDIR; subfolders are not searched. A null,
        /// empty or missing TARGETDIR makes DirectoryInfo or GetFiles throw, and Uninstall reports
        /// the error.
        /// </summary>
        private void cleanUnWantedFiles()
        {
            string targetDir = Context.Parameters["TARGETDIR"];

            DirectoryInfo directorio = new DirectoryInfo(targetDir);

            foreach (FileInfo file in directorio.GetFiles("*.tmp"))
            {
                file.Delete();
            }
        }


        /// <summary>
        /// Collects the six settings and writes them into the application's .config. If server or
        /// database is blank, it first looks on each logical drive for the ProgramData config file
        /// named below. From that file it reads DataSource and Catalog, which sit under Connection,
        /// inside Global, inside the root element.
        /// </summary>
        private void AddConfigurationFileDetails()
        {
            try
            {
                string input_server = Context.Parameters["INPUT_SERVER"];
                string input_database = Context.Parameters["INPUT_DATABASE"];
                string input_user = Context.Parameters["INPUT_USERDB"];
                string input_pass = Context.Parameters["INPUT_PASSDB"];
                string input_api_key = Context.Parameters["INPUT_CLAVE_API"];
                string input_has_oem = Context.Parameters["HAS_OEM"];

                //search by defect in logical drives the sageseries config file
                if (string.IsNullOrWhiteSpace(input_server) || string.IsNullOrWhiteSpace(input_database))
                {
                    try
                    {
                        // Example: server "SRV" is given but database is blank. The scan runs, and
                        // if a file with both DataSource and Catalog is found, both values are
                        // replaced, including "SRV". When several drives hold the file, the last
                        // drive in GetLogicalDrives order wins. When no drive has it, the blank
                        // values are written unchanged.
                        var drives = Directory.GetLogicalDrives();
                        foreach (var drive in drives)
                        {
                            var programDataPath = Path.Combine(drive, @"ProgramData\Sage\SageSpainERP.config");
                            if (File.Exists(programDataPath))
                            {
                                XmlDocument xmlDocument = new XmlDocument();
                                xmlDocument.Load(programDataPath);

                                // search sageserie_server if is null

                                XmlNode xnConfig = searchNodeInXml(xmlDocument, "SageRegistry");
                                if (xnConfig != null)
                                {
                                    XmlNode xnGlobal = searchNodeInXml(xnConfig, "Global");
                                    if (xnGlobal != null)
                                    {
                                        XmlNode xnConnection = searchNodeInXml(xnGlobal, "Connection");
                                        if (xnConnection != null)
                                        {
                                            foreach (XmlNode node in xnConnection)
                                            {
                                                switch (node.Name)
                                                {
                                                    case "DataSource":
                                                        input_server = node.InnerText;
                                                        break;
                                                    case "Catalog":
                                                        input_database = node.InnerText;
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // IO and permission failures during the scan become ArgumentException
                        // "Cod: 100.", and the outer catch below wraps them again with the same
                        // message.
                        throw new ArgumentException("Cod: 100.");
                    }
                    catch (System.Security.SecurityException)
                    {
                        throw new ArgumentException("Cod: 100.");
                    }

                }
                insertUserDataIntoConfigXML(
                      "ExportadorPlanContable.exe",
                      "ExportadorPlanContable.Properties.Settings",
                      input_server,
                      input_database,
                      input_user,
                      input_pass,
                      input_api_key,
                      input_has_oem);
            }
            catch
            {
                // Every failure in this method, including config load or save errors, reaches
                // Commit as ArgumentException "Cod: 100." with no inner exception, so the message
                // box shows only that code.
                throw new ArgumentException("Cod: 100.");
            }
        }
        /// <summary>
        /// Edits the applicationSettings child named sectionName. For each child whose name
        /// attribute is server, database, user, pass, api_key or has_oem, the first child node's
        /// text is replaced; other settings stay as they are. The path joins TARGETDIR and the file
        /// name with no separator, so TARGETDIR must end in one: "C:\App\" gives
        /// "C:\App\ExportadorPlanContable.exe.config".
        /// </summary>
        private void insertUserDataIntoConfigXML(string applicationName, string sectionName, string server_value, string database_value, string user_value, string pass_value, string api_key_value, string has_oem_value)
        {
            string applicationPath = Context.Parameters["TARGETDIR"];
            string applicationConfigFilePath = applicationPath + applicationName + ".config";

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(applicationConfigFilePath);

            XmlNode xnConfig = searchNodeInXml(xmlDocument, "configuration");

            if (xnConfig != null)
            {
                XmlNode xnApplicationSettings = searchNodeInXml(xnConfig, "applicationSettings");
                if (xnApplicationSettings != null)
                {
                    XmlNode xnSettings = searchNodeInXml(xnApplicationSettings, sectionName);
                    if (xnSettings != null)
                    {
                        foreach (XmlNode node in xnSettings)
                        {
                            switch (node.Attributes["name"].Value)
                            {
                                case "server":
                                    node.FirstChild.InnerText = server_value;
                                    break;
                                case "database":
                                    node.FirstChild.InnerText = database_value;
                                    break;
                                case "user":
                                    node.FirstChild.InnerText = user_value;
                                    break;
                                case "pass":
                                    node.FirstChild.InnerText = pass_value;
                                    break;
                                case "api_key":
                                    node.FirstChild.InnerText = api_key_value;
                                    break;
                                case "has_oem":
                                    node.FirstChild.InnerText = has_oem_value;
                                    break;
                            }
                        }
                    }
                }
                // Saved whenever a configuration root exists, even if applicationSettings or the
                // named section is missing and nothing changed.
                xmlDocument.Save(applicationConfigFilePath);

            }
        }

        /// <summary>
        /// Returns the last direct child of doc whose Name equals nodename exactly
        /// (case-sensitive), or null if none does. It never searches deeper, so callers walk a path
        /// one level at a time.
        /// </summary>
        private XmlNode searchNodeInXml(XmlNode doc, string nodename)
        {
            XmlNode node = null;

            foreach (XmlNode node1 in doc.ChildNodes)
            {
                if (node1.Name.Equals(nodename))
                {
                    node = node1;
                }
            }

            return node;
        }


        /// <summary>
        /// TARGETDIR is read and trimmed before the HAS_OEM check, so a null or empty TARGETDIR
        /// throws even when no task is created. For HAS_OEM true, the task is registered in the
        /// scheduler's root folder. It runs the executable with the arguments "import facturas".
        /// </summary>
        private void createTaskAlvilia()
        {
            string hasOem = Context.Parameters["HAS_OEM"];
            string applicationPath = Context.Parameters["TARGETDIR"];
            // Removes TARGETDIR's last character, and the executable name is later appended with
            // no separator. The trimmed string must therefore still end in a path separator for
            // the action to point at the installed file.
            string subApplicationPath = applicationPath.Substring(0, applicationPath.Length-1);

            using (TaskService ts = new TaskService())
            {            
                if (bool.Parse(hasOem))
                {
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = "Importa diariamente a Sage sus facturas generadas en El potal del cliente de Sage Alvilia";

                    //DaysInterval = each day
                    //At 7:40 a.m.
                    TriggerCollection tc = td.Triggers;
                    // DailyTrigger(1) repeats every day. The start boundary is today's midnight
                    // plus 7 h 40 min, so installing at 15:00 gives a start boundary already in
                    // the past that same day.
                    DailyTrigger dt = new DailyTrigger(1)
                    {
                        StartBoundary = DateTime.Today + TimeSpan.FromHours(7) + TimeSpan.FromMinutes(40)
                    };

                    tc.Add(dt);

                    //And then add the path and executable flags
                    td.Actions.Add(new ExecAction(subApplicationPath + @"ExportadorPlanContable.exe", @"import facturas", null));

                    //Everything done, we only register our new Task to the Task Scheduler
                    ts.RootFolder.RegisterTaskDefinition(taskNameImportFacturas, td);
                }
            }
        }

        /// <summary>
        /// Passing false means no exception when the task is absent. Uninstalling a copy installed
        /// with HAS_OEM false, which never created the task, therefore does not fail here.
        /// </summary>
        private void removeTaskAlvilia()
        {
            using (TaskService ts = new TaskService())
            {
                ts.RootFolder.DeleteTask(taskNameImportFacturas, false);
            }
        }

        /// <summary>
        /// Creates the source, under a log of the same name, only if the source is not registered
        /// yet. An existing source is left as it is, whichever log it belongs to.
        /// </summary>
        private void createApplicationEventLog()
        {
            if (!EventLog.SourceExists(defaultSourceName))
            {
                EventLog.CreateEventSource(defaultSourceName, defaultLogName);
            }
        }

        /// <summary>
        /// Deletes the whole custom log, with its entries and registered sources, if it exists;
        /// otherwise does nothing.
        /// </summary>
        private void removeApplicationEventLog()
        {
            if (EventLog.Exists(defaultLogName))
            {
                EventLog.Delete(defaultLogName);
            }
        }
    }
}
