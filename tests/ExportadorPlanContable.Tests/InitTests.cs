/*
 * Runs the program's "init" command on a copied program folder whose settings were stored as plain
 * text. It then checks that the config file holds a DataProtectionConfigurationProvider section
 * with a CipherValue and none of the plain values. Next it runs "import facturas" to show the
 * program can still read the protected settings. Last, it runs init a second time and expects the
 * file to be left as it was.
 */
using System.IO;
using Xunit;

namespace ExportadorPlanContable.Tests
{
    public class InitTests
    {
        [Fact]
        public void InitCifraLosAjustesYElProgramaLosSigueLeyendo()
        {
            string dir = Entorno.CopiaPrograma();
            string casa = Entorno.DirectorioTemporal();
            string api = "http://127.0.0.1:" + Entorno.PuertoLibre() + "/";
            string[] valores = { "servidor-en-claro", "base-en-claro", "usuario-en-claro", "clave-en-claro", "api-en-claro", api };
            string[] nombres = { "server", "database", "user", "pass", "api_key", "api_endpoint" };
            for (int i = 0; i < nombres.Length; i++)
            {
                Importacion.Ajusta(dir, nombres[i], valores[i]);
            }
            Importacion.Ajusta(dir, "has_oem", "True");

            Entorno.Ejecuta(dir, casa, "init");

            string config = File.ReadAllText(Entorno.Config(dir));
            Assert.Contains("configProtectionProvider=\"DataProtectionConfigurationProvider\"", config);
            Assert.Contains("<CipherValue>", config);
            // This covers has_oem too, so it was protected along with the six named settings.
            Assert.DoesNotContain("<value>True</value>", config);
            foreach (string valor in valores)
            {
                Assert.DoesNotContain(valor, config);
            }

            // has_oem True, descifrado, pasa del rechazo; la API no responde en ese puerto.
            Entorno.Ejecuta(dir, casa, "import", "facturas");
            string eventos = Entorno.Eventos(casa);
            Assert.DoesNotContain("No dispone del módulo", eventos);
            Assert.Contains("Consultando si hay clientes para traspasar.", eventos);
            Assert.Contains("HttpRequestException", eventos);

            Entorno.Ejecuta(dir, casa, "init");
            // Comparing the whole text fails if the second init protects the file again, because a
            // new cipher value would differ.
            Assert.Equal(config, File.ReadAllText(Entorno.Config(dir)));
        }
    }
}
