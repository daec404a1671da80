/*
 * Runs a copied build of the program under mono with bad arguments, and with `import facturas` on
 * an uninstalled copy. Each case then reads the event log that Mono writes into that run's own
 * casa directory.
 */
using Xunit;

namespace ExportadorPlanContable.Tests
{
    public class ArgumentosTests
    {
        [Fact]
        public void ArgumentosErroneosDejanUnAvisoEnElRegistro()
        {
            string dir = Entorno.CopiaPrograma();
            var casos = new[]
            {
                (new string[0], "Programa iniciado sin argumentos"),
                (new[] { "import" }, "Se esperaba un segundo argumento de tipo de importacion."),
                (new[] { "import", "clientes" }, "Argumento para importacion no reconocido: 'clientes'"),
                (new[] { "exportar" }, "Argumento no reconocido: 'exportar'")
            };
            foreach (var (args, aviso) in casos)
            {
                // Each case gets a fresh casa, so its event log holds only that run's entries and
                // one case's message cannot satisfy another case's check.
                string casa = Entorno.DirectorioTemporal();
                Entorno.Ejecuta(dir, casa, args);
                string eventos = Entorno.Eventos(casa);
                // EntryType 2 is EventLogEntryType.Warning.
                Assert.Contains("EntryType: 2", eventos);
                Assert.Contains(aviso, eventos);
            }
        }

        [Fact]
        public void ImportarFacturasSinModuloOemSeRechaza()
        {
            string dir = Entorno.CopiaPrograma();
            string casa = Entorno.DirectorioTemporal();
            Entorno.Ejecuta(dir, casa, "import", "facturas");
            string eventos = Entorno.Eventos(casa);
            // EntryType 1 is EventLogEntryType.Error. This copy is run without installing it
            // first.
            Assert.Contains("EntryType: 1", eventos);
            Assert.Contains("No dispone del módulo Enlace Alvilia Facturador", eventos);
        }
    }
}
