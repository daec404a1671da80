/*
 * End-to-end tests of `import facturas`. Each test builds the API's JSON with Linea and Factura
 * and starts an Importacion, which installs a copy of the program against local SQL Server and API
 * substitutes. It runs the program, then reads back the TmpIME_ import tables through Filas and
 * the API's JSON file through Json. Rows are compared as strings made by Texto, so expected values
 * use two decimals, month-day dates and "-" for NULL. Factura leaves {AÑO} in its dates, and
 * Importacion replaces it with the current year, so expected years also come from DateTime.Now.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace ExportadorPlanContable.Tests
{
    public class ImportacionTests
    {
        /// <summary>
        /// Address, nation and tax fields shared by every client object in these tests, spliced in
        /// as raw JSON members.
        /// </summary>
        const string Direccion = @"""CIFeuropeo"": ""ES"", ""CodigoSigla"": ""C/"", ""ViaPublica"": ""Calle Mayor"", ""Numero1"": ""12"", ""Numero2"": """",
            ""Escalera"": ""A"", ""Piso"": ""3"", ""Puerta"": ""B"", ""Letra"": """", ""CodigoPostal"": ""46001"", ""CodigoMunicipio"": ""46250"",
            ""Municipio"": ""Valencia"", ""ColaMunicipio"": """", ""CodigoProvincia"": ""46"", ""Provincia"": ""Valencia"", ""CodigoNacion"": 108,
            ""Nacion"": ""España"", ""Telefono"": ""963000000"", ""CodigoTransaccion"": 1, ""CodigoRetencion"": 0, ""TipoIva"": 1, ""CodigoTerritorio"": 1";

        const string ClienteNuevo = @"{ ""_id"": ""c-1"", ""CodigoEmpresa"": 1, ""ClienteProveedor"": ""Lucía Fernández Gómez"", ""CifDni"": ""12345678Z"",
            ""Email1"": ""lucia@example.com"", " + Direccion + @" }";

        /// <summary>
        /// vat_amount and surcharge_amount are tax_base times the percent over 100. For example,
        /// (200, 21, "1", 5.2) gives 42 and 10.4. Braces are doubled for string.Format, and
        /// InvariantCulture keeps a decimal point in the JSON.
        /// </summary>
        static string Linea(string descripcion, decimal tax_base, decimal iva, string codigo, decimal recargo = 0)
        {
            return string.Format(CultureInfo.InvariantCulture,
                @"{{ ""description"": ""{0}"", ""tax_base"": {1}, ""vat_percent"": {2}, ""vat_amount"": {3}, ""surcharge_percent"": {4}, ""surcharge_amount"": {5},
                ""sage_data"": {{ ""tax_code"": ""{6}"", ""accounting_code"": ""705000000"" }} }}",
                descripcion, tax_base, iva, tax_base * iva / 100, recargo, tax_base * recargo / 100, codigo);
        }

        /// <summary>
        /// The doubled braces leave a literal {AÑO} in the dates. Substring(0, 3) keeps "MM-", so
        /// expiration is always day 28 of the billing month: "03-31" gives "{AÑO}-03-28". extra
        /// adds top-level fields, sage adds fields inside sage_data, and suplidos fills expenses.
        /// estado 2 is what the importer picks up, and the tests expect 3 after import.
        /// </summary>
        static string Factura(string id, int numero, string cif, string fecha, decimal total, decimal subtotal, string lineas,
            string extra = "", string sage = "", string suplidos = "", int estado = 2, string tipo = "F")
        {
            return $@"{{ ""_id"": ""{id}"", ""invoice_number"": {numero}, ""invoice_set"": ""A"", ""reference"": ""REF-{numero}"", ""type"": ""{tipo}"",
                ""billing_date"": ""{{AÑO}}-{fecha}T00:00:00.000Z"", ""expiration_date"": ""{{AÑO}}-{fecha.Substring(0, 3)}28T00:00:00.000Z"",
                ""total"": {total.ToString(CultureInfo.InvariantCulture)}, ""subtotal"": {subtotal.ToString(CultureInfo.InvariantCulture)},
                ""status"": {estado}, ""invoice_to"": {{ ""vat_number"": ""{cif}"" }},
                ""sage_data"": {{ ""company_code"": ""1"" {sage} }}, ""lines"": [ {lineas} ], ""expenses"": [ {suplidos} ] {extra} }}";
        }

        /// <summary>
        /// The JSON-to-XML reader turns object fields into elements and array entries into child
        /// elements, so Estado can query the API file with LINQ to XML.
        /// </summary>
        static XElement Json(string fichero)
        {
            using (XmlDictionaryReader lector = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(fichero), XmlDictionaryReaderQuotas.Max))
            {
                return XElement.Load(lector);
            }
        }

        /// <summary>
        /// Single throws if no invoice, or more than one, has this _id.
        /// </summary>
        static string Estado(XElement api, string id)
        {
            return api.Element("invoices").Elements().Single(f => f.Element("_id").Value == id).Element("status").Value;
        }

        /// <summary>
        /// For example, a row {430000006, 230.2m, DBNull} gives "430000006 230.20 -". DateTime
        /// keeps only month and day, so the year is checked through Ejercicio.
        /// </summary>
        static string Texto(object[] fila)
        {
            return string.Join(" ", fila.Select(v => v is decimal d ? d.ToString("0.00", CultureInfo.InvariantCulture)
                : v is DateTime t ? t.ToString("MM-dd", CultureInfo.InvariantCulture) : v is DBNull ? "-" : Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void ImportaClientesYFacturasPendientes()
        {
            // 272 characters, which the import is expected to cut to 250.
            string largo = new string('x', 260) + "@example.com";
            // f-1 has three lines plus a 30 expense, f-2 has 15% IRPF withholding, and f-3 has a
            // 5.2% surcharge. f-4 is type R and points back to A11. f-5 has a different client's
            // CIF, and f-6 already has status 3.
            string api = @"{ ""clients"": [
                { ""_id"": ""c-1"", ""CodigoEmpresa"": 1, ""ClienteProveedor"": ""Talleres Hermanos Martínez y Asociados de la Comunidad Valenciana SL"",
                  ""CifDni"": ""B98765432"", ""Email1"": """ + largo + @""", " + Direccion + @" },
                { ""_id"": ""c-2"", ""CodigoEmpresa"": 1, ""ClienteProveedor"": ""Lucía Fernández Gómez"", ""CifDni"": ""12345678Z"",
                  ""Email1"": ""lucia@example.com"", " + Direccion + @" } ],
              ""invoices"": [ " + string.Join(",",
                Factura("f-1", 11, "B12345678", "03-31", 230.2m, 170m,
                    Linea("Consultoría", 100, 21, "1") + "," + Linea("Formación", 50, 10, "3") + "," + Linea("Desplazamiento", 20, 21, "1"),
                    suplidos: @"{ ""description"": ""Tasas del registro mercantil"", ""amount"": 30, ""sage_data"": { ""accounting_code"": ""554000001"" } }"),
                Factura("f-2", 12, "B12345678", "04-10", 1060m, 1000m, Linea("Honorarios", 1000, 21, "1"),
                    @", ""IRPF_percent"": 15, ""IRPF_amount"": 150", @", ""IRPF_accounting"": ""4751"""),
                Factura("f-3", 13, "B12345678", "05-20", 252.4m, 200m, Linea("Mercancía", 200, 21, "1", 5.2m)),
                Factura("f-4", 14, "B12345678", "06-01", 121m, 100m, Linea("Abono", 100, 21, "1"), tipo: "R",
                    sage: @", ""original_billing_date"": ""{AÑO}-03-31T00:00:00.000Z"", ""original_invoice_set"": ""A"", ""original_invoice_number"": ""11"""),
                Factura("f-5", 15, "40303265045", "07-07", 605m, 500m, Linea("Consulting", 500, 0, "5")),
                Factura("f-6", 16, "B12345678", "02-02", 96.8m, 80m, Linea("Ya traspasada", 80, 21, "1"), estado: 3)) + " ] }";
            // Un cliente más en Sage: su cuenta y su código también quedan ocupados.
            string propio = @"INSERT INTO ClientesProveedores VALUES ('ES', 'A11111111', 'Cliente de prueba');
                INSERT INTO ClientesContaPGC VALUES (1, 'C', 2008, '430000005', '430000004', 'A11111111', 'ES', 1);";

            // The constructor runs propio against the database before installing, so these extra
            // accounts are taken when the program runs.
            using (var importacion = new Importacion(api, propio))
            {
                string salida = importacion.Ejecuta();

                // Output containing Hecho marks a completed run. The next check expects the
                // 68-character company name cut to 35 and the email to 250.
                Assert.Contains("Hecho", salida);
                // Sage tiene 430000001, 430000003 y 430000005 como cuentas, 430000002 y 430000004 como códigos.
                Assert.Equal(new[] { "430000006 430000006 35 250", "430000007 430000007 21 17" },
                    importacion.Filas("SELECT CodigoClienteProveedor, CodigoCuenta, length(RazonSocial), length(Email1) FROM TmpIME_ClientesProveedores ORDER BY rowid").Select(Texto));
                // Cuenta holds the same 35-character cut of the name, and both new accounts are
                // marked as clients ('C').
                Assert.Equal(new[] { "430000006 Talleres Hermanos Martínez y Asocia C", "430000007 Lucía Fernández Gómez C" },
                    importacion.Filas("SELECT CodigoCuenta, Cuenta, ClienteOProveedor FROM TmpIME_PlanCuentasPGC ORDER BY rowid").Select(Texto));

                // One Asiento per imported invoice, numbered from 0. f-1 debits client 430000001
                // for 230.20, which is bases 170 + VAT 25.20 (21% of 100+20) + 5.00 (10% of 50) +
                // the 30 expense credited to its accounting code. For f-2, 1060 = 1000 + 210 −
                // 150, with the withheld 150 debited to 475100000, built from "4751". f-3's 10.40
                // surcharge goes to 477000051. The rectifying f-4 has negative amounts with debit
                // and credit swapped.
                Assert.Equal(new[]
                {
                    "0 D 430000001 230.20", "0 H 477000001 25.20", "0 H 477000003 5.00", "0 H 554000001 30.00",
                    "0 H 705000000 100.00", "0 H 705000000 50.00", "0 H 705000000 20.00",
                    "1 D 430000001 1060.00", "1 D 475100000 150.00", "1 H 477000001 210.00", "1 H 705000000 1000.00",
                    "2 D 430000001 252.40", "2 H 477000001 42.00", "2 H 477000051 10.40", "2 H 705000000 200.00",
                    "3 H 430000001 -121.00", "3 D 477000001 -21.00", "3 D 705000000 -100.00",
                    "4 D 430000003 500.00", "4 H 705000000 500.00"
                }, importacion.Filas("SELECT Asiento, CargoAbono, CodigoCuenta, ImporteAsiento FROM TmpIME_MovConta ORDER BY rowid").Select(Texto));

                // In the next check, lines are grouped by tax_code: f-1's code-1 lines (100+20)
                // give group 1 with base 120 and VAT 25.20, and its code-3 line gives group 2 (50,
                // 5.00). NumeroPeriodo equals the billing month, and f-5's client row carries 500,
                // not its JSON total of 605.
                string año = DateTime.Now.Year.ToString();
                // La fila del cliente de cada factura: grupos de IVA, vencimiento, periodo y datos de la factura.
                Assert.Equal(new[]
                {
                    $"11 230.20 03-28 {año} 3 120.00 21.00 25.20 0.00 1 1 50.00 5.00 3 B12345678 ES Ntra.Fra.Num.: A11",
                    $"12 1060.00 04-28 {año} 4 1000.00 21.00 210.00 0.00 1 1 - - - B12345678 ES Ntra.Fra.Num.: A12",
                    $"13 252.40 05-28 {año} 5 200.00 21.00 42.00 10.40 1 1 - - - B12345678 ES Ntra.Fra.Num.: A13",
                    $"14 -121.00 06-28 {año} 6 -100.00 21.00 -21.00 0.00 1 1 - - - B12345678 ES Ntra.Fra.Num.: A14",
                    $"15 500.00 07-28 {año} 7 500.00 0.00 0.00 0.00 2 33 - - - 40303265045 FR Ntra.Fra.Num.: A15"
                }, importacion.Filas(@"SELECT Factura, ImporteFactura, FechaVencimiento, Ejercicio, NumeroPeriodo, BaseIva1, PorIva1, CuotaIva1,
                    RecargoEquivalencia1, CodigoIva1, CodigoTransaccion1, BaseIva2, CuotaIva2, CodigoIva2, CifDni, SiglaNacion, Comentario
                    FROM TmpIME_MovConta WHERE Factura IS NOT NULL ORDER BY rowid").Select(Texto));
                // Only f-2 carries withholding: code 1, base 1000, 15% and 150. f-4 carries
                // AbonoIva -1, the original year, series, number and date from its sage_data,
                // TipoRectificativa 1 and key D. f-5 has Intracomunitaria -1.
                Assert.Equal(new[]
                {
                    "11 - - - - - - - - - - - - 1",
                    "12 1 1000.00 15.00 150.00 - - - - - - - - 1",
                    "13 - - - - - - - - - - - - 1",
                    $"14 - - - - - -1 {año} A 11 03-31 1 D 1",
                    "15 - - - - -1 - - - - - - - 1"
                }, importacion.Filas(@"SELECT Factura, CodigoRetencion, BaseRetencion, PorRetencion, ImporteRetencion, Intracomunitaria, AbonoIva,
                    EjercicioFacturaOriginal, SerieFacturaOriginal, NumeroFacturaOriginal, FechaFacturaOriginal, TipoRectificativa, ClaveOperacionFactura_,
                    CodigoTerritorio FROM TmpIME_MovConta WHERE Factura IS NOT NULL ORDER BY rowid").Select(Texto));

                // LC OEM se ejecuta una vez por proceso: el de los clientes y el de las facturas.
                string[] procesos = Regex.Matches(salida, @"LCCImExP\.LcImExProceso ImportaIME proceso (\S+) empresa 1").Cast<Match>().Select(m => m.Groups[1].Value.ToUpperInvariant()).ToArray();
                // Process ids come from the lines printed by the OEM substitute. Both sides are
                // upper-cased, so differing letter case in the ids does not matter. Both new
                // accounts belong to the first run.
                Assert.Equal(new[] { procesos[0], procesos[0] },
                    importacion.Filas("SELECT IdProcesoIME FROM TmpIME_PlanCuentasPGC ORDER BY rowid").Select(f => f[0].ToString().ToUpperInvariant()));
                Assert.Equal(2, procesos.Length);
                Assert.All(importacion.Filas("SELECT IdProcesoIME FROM TmpIME_MovConta"), f => Assert.Equal(procesos[1], f[0].ToString().ToUpperInvariant()));

                // After import, the clients are deleted from the API data and f-1 to f-5 are set
                // to 3. f-6 (number 16), already at 3, is never imported.
                XElement datos = Json(importacion.DatosApi);
                Assert.Empty(datos.Element("clients").Elements());
                Assert.All(new[] { "f-1", "f-2", "f-3", "f-4", "f-5" }, id => Assert.Equal("3", Estado(datos, id)));
                Assert.Empty(importacion.Filas("SELECT 1 FROM TmpIME_MovConta WHERE Factura = 16"));
            }
        }

        [Fact]
        public void ClienteNuevoTomaLaUltimaCuentaLibreDelRango()
        {
            string api = @"{ ""clients"": [ " + ClienteNuevo + @" ], ""invoices"": [] }";
            // Cuentas de 4 dígitos: el rango de clientes es 4301-4309 y solo queda libre la última.
            string propio = "UPDATE lsysTiposEsp SET sysLongitud = 4; INSERT INTO ClientesProveedores VALUES ('ES', 'A11111111', 'Cliente de prueba');"
                + string.Concat(Enumerable.Range(4301, 8).Select(c => $"INSERT INTO ClientesContaPGC VALUES (1, 'C', 2008, '{c}', '{c}', 'A11111111', 'ES', 1);"));

            // With sysLongitud 4, Range(4301, 8) takes 4301 to 4308, so 4309 is the only client
            // account left in the range.
            using (var importacion = new Importacion(api, propio))
            {
                Assert.Contains("Hecho", importacion.Ejecuta());
                Assert.Equal(new[] { "4309 4309" },
                    importacion.Filas("SELECT CodigoClienteProveedor, CodigoCuenta FROM TmpIME_ClientesProveedores").Select(Texto));
            }
        }

        [Fact]
        public void FacturaDeClienteDesconocidoDejaLasFacturasPendientes()
        {
            // f-2's CIF, Z99999999, matches no client in the database or in the API's client list.
            string api = @"{ ""clients"": [], ""invoices"": [ " +
                Factura("f-1", 1, "B12345678", "03-15", 121m, 100m, Linea("Consultoría", 100, 21, "1")) + "," +
                Factura("f-2", 2, "Z99999999", "03-16", 121m, 100m, Linea("Consultoría", 100, 21, "1")) + " ] }";

            using (var importacion = new Importacion(api))
            {
                string salida = importacion.Ejecuta();

                // The unknown client stops the whole batch: no Hecho, an error entry (EntryType
                // 1), and even f-1, whose client exists, stays at status 2.
                Assert.DoesNotContain("Hecho", salida);
                string eventos = Entorno.Eventos(importacion.Casa);
                Assert.Contains("EntryType: 1", eventos);
                Assert.Contains("No se ha encontrando al cliente especificado", eventos);
                XElement datos = Json(importacion.DatosApi);
                Assert.Equal("2", Estado(datos, "f-1"));
                Assert.Equal("2", Estado(datos, "f-2"));
            }
        }

        [Fact]
        public void ConClaveDeApiErroneaNoTraspasaNada()
        {
            string api = @"{ ""clients"": [ " + ClienteNuevo + @" ], ""invoices"": [ " +
                Factura("f-1", 1, "B12345678", "03-15", 121m, 100m, Linea("Consultoría", 100, 21, "1")) + " ] }";

            using (var importacion = new Importacion(api))
            {
                // This must follow the constructor, whose installation writes api_key. The program
                // then sends a key that the API substitute rejects with 401.
                Importacion.Ajusta(importacion.Programa, "api_key", "otra-clave");

                importacion.Ejecuta();

                string eventos = Entorno.Eventos(importacion.Casa);
                // Rejected requests are logged as empty results. No rows reach the import tables,
                // and the API file keeps its client and status 2.
                Assert.Contains("La consulta no ha devuelto clientes pendientes de traspasar", eventos);
                Assert.Contains("La consulta no ha devuelto facturas pendientes de traspasar", eventos);
                Assert.Empty(importacion.Filas("SELECT 1 FROM TmpIME_ClientesProveedores UNION ALL SELECT 1 FROM TmpIME_MovConta"));
                XElement datos = Json(importacion.DatosApi);
                Assert.Single(datos.Element("clients").Elements());
                Assert.Equal("2", Estado(datos, "f-1"));
            }
        }
    }
}
