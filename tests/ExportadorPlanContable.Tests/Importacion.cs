using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace ExportadorPlanContable.Tests
{
    // Una importación como la deja un usuario: los sustitutos de SQL Server y de la API en marcha con los
    // datos dados, el programa instalado con HAS_OEM=true y api_endpoint apuntando a la API.
    sealed class Importacion : IDisposable
    {
        public const string ClaveApi = "clave-api";
        public readonly Sustituto Sql;
        public readonly Sustituto Api;
        public readonly string Casa = Entorno.DirectorioTemporal();
        public readonly string Programa = Entorno.CopiaPrograma();
        public readonly string DatosApi;

        // sageSql: sentencias que se añaden a la base de datos de ejemplo antes de importar.
        public Importacion(string datosApi, string sageSql = null)
        {
            DatosApi = Path.Combine(Casa, "alvilia.json");
            // The tests fill {AÑO} with the current year, and the expected Ejercicio values use
            // DateTime.Now.Year in the same way.
            File.WriteAllText(DatosApi, datosApi.Replace("{AÑO}", DateTime.Now.Year.ToString()));
            // The SQL stub must be running before the install, because the install parameters
            // carry its port.
            Sql = Sustituto.SqlServer(Path.Combine(Casa, "sage.db"));
            Api = Sustituto.Invoicer(ClaveApi, DatosApi);
            if (sageSql != null)
            {
                // Filas is used here only to run the statements. They return no rows, so the
                // result is discarded.
                Entorno.Filas(Sql.Puerto, sageSql);
            }
            Entorno.Instala(Programa, Casa, Entorno.ParametrosInstalacion(Programa, Sql.Puerto, ClaveApi, "true"));
            // api_endpoint is not among the install parameters, so it is rewritten in the config
            // after installing to point at the API stub.
            Ajusta(Programa, "api_endpoint", "http://127.0.0.1:" + Api.Puerto + "/v1.0/");
        }

        public static void Ajusta(string programa, string nombre, string valor)
        {
            XDocument config = XDocument.Load(Entorno.Config(programa));
            foreach (XElement ajuste in config.Descendants("setting"))
            {
                // Every setting with that name is changed. A name that matches none leaves the
                // file as it was, without any error.
                if (ajuste.Attribute("name").Value == nombre)
                {
                    ajuste.Element("value").Value = valor;
                }
            }
            config.Save(Entorno.Config(programa));
        }

        public string Ejecuta()
        {
            return Entorno.Ejecuta(Programa, Casa, "import", "facturas");
        }

        public List<object[]> Filas(string sql)
        {
            return Entorno.Filas(Sql.Puerto, sql);
        }

        public void Dispose()
        {
            Api.Dispose();
            Sql.Dispose();
        }
    }
}
