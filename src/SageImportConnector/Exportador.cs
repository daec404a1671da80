/*
 * Moves pending customers and invoices from an HTTP invoicing API into staging tables of the
 * accounting SQL Server database, then runs an external import over them. Main loads the settings
 * into static fields once, then acts on the command-line arguments: "init" encrypts the settings
 * section and "import facturas" runs ImportarFacturas. That import fetches customers first, gives
 * each a free account number, stages them and runs ConectorLCOEM over the batch; it then does the
 * same for invoices, writing several ledger rows per invoice. Each staging batch carries a fresh
 * Guid, and API records are deleted or set to status 3 only after the import call returns.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.TaskScheduler;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Security.Permissions;

namespace ExportadorPlanContable
{
    /// <summary>
    /// Keeps all its state in static fields filled by ReadAppConfig, so every database and API
    /// helper below expects Main to have run that first. The helpers that take a connectionString
    /// parameter are always passed the same static value.
    /// </summary>
    class Exportador
    {
        /// <summary>
        /// servidor and database feed both connectionString and the configureLCOEM calls, so the
        /// staging inserts and the import run work against the same database.
        /// </summary>
        private static string servidor = string.Empty;
        private static string database = string.Empty;
        private static string user = string.Empty;
        private static string pass = string.Empty;
        /// <summary>
        /// Sent as the Bearer token on every request built by CallInvoicerApiForEntity.
        /// </summary>
        private static string api_key = string.Empty;
        /// <summary>
        /// Parsed from the has_oem setting. When false, ImportarFacturas throws before any API call
        /// or database write.
        /// </summary>
        private static bool m_has_lcOEM = false;
        /// <summary>
        /// Read once when the type is first used. It is the prefix of every API URL and is joined
        /// to the entity name with no separator, so it must already end with whatever separator the
        /// API paths need.
        /// </summary>
        private static readonly string invoicerApiEndpoint = Properties.Settings.Default.api_endpoint;
        /// <summary>
        /// All diagnostics go through this source. Event id 0 marks progress messages, 90 marks bad
        /// or missing arguments, and 99 marks the exception caught in Main.
        /// </summary>
        private static TraceSource ts = new TraceSource("alviliaTraceSource");
        /// <summary>
        /// Empty until ReadAppConfig builds it. Every SqlConnection in this class is opened with
        /// this value.
        /// </summary>
        private static string connectionString = string.Empty;
        /// <summary>
        /// Written as CodigoIvaN for every VAT slot of an intracommunity invoice, in place of the
        /// tax code that each invoice line carries.
        /// </summary>
        private static readonly short codigoIvaIsp = 2;

        /// <summary>
        /// Any exception from reading settings, the API, SQL or the import run is caught here and
        /// traced as Critical with id 99. Main returns normally either way, so a failed run differs
        /// from a successful one only in the trace output.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Runs before the arguments are checked, so an invalid has_oem value makes
                // bool.Parse throw even for "init". The settings then stay unencrypted and only
                // the Critical trace records why.
                ReadAppConfig();
                if (args.Length != 0)
                {
                    switch ( args[0] )
                    {
                        case "init": 
                            ConfigurarSettings();
                            break;

                        case "import":
                            // "import" with no second argument only logs warning 90 and returns
                            // without touching the API or the database.
                            if (args.Length < 2 || args[1] is null)
                            {
                                ts.TraceEvent(TraceEventType.Warning, 90, "Se esperaba un segundo argumento de tipo de importacion.");
                            }
                            else
                            {
                                // The match is exact and case-sensitive, so "Facturas" or
                                // "facturas " fall to the default branch and are only logged.
                                switch (args[1])
                                {
                                    case "facturas":
                                        LanzaImportacion(args[1].Trim());
                                        break;

                                    default:
                                        ts.TraceEvent(TraceEventType.Warning, 90, "Argumento para importacion no reconocido: '" + args[1] + "'");
                                        break;
                                }
                            }
                            break;

                        default:
                            ts.TraceEvent(TraceEventType.Warning, 90, "Argumento no reconocido: '" + args[0] + "'");
                            break;
                    }
                }
                else
                {
                    ts.TraceEvent(TraceEventType.Warning, 90, "Programa iniciado sin argumentos");

                }
            }
            catch (Exception ex)
            {
                ts.TraceEvent(TraceEventType.Critical, 99, ex.ToString());
            }
        }

        /// <summary>
        /// Wraps the import in console messages and a ProgressBar. The using block disposes the bar
        /// even when ImportarFacturas throws. In that case the "Finalizada" trace and the console
        /// lines after the block are skipped and the exception reaches Main.
        /// </summary>
        private static void LanzaImportacion( string operacion )
        {
            ts.TraceEvent(TraceEventType.Information, 0, "Iniciada Importación " + operacion);
            Console.WriteLine("Iniciada importación de " + operacion + " desde Alvilia.");
            Console.Write("Importando...");
            using (ProgressBar progress = new ProgressBar())
            {
                switch ( operacion )
                {
                    case "facturas":
                        ImportarFacturas(progress);
                        break;
                    default:
                        break;
                }
            }
            
            ts.TraceEvent(TraceEventType.Information, 0, "Finalizada Importación " + operacion);
            Console.WriteLine("Hecho");
            Console.WriteLine("Finalizada importación de " + operacion + " desde Alvilia.");

            // Pauses for 5000 ms after the final messages, before control returns to Main and the
            // process ends.
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Copies the application settings into the static fields. It must run before any helper
        /// that uses connectionString, api_key or m_has_lcOEM, since those stay empty or false
        /// until then.
        /// </summary>
        private static void ReadAppConfig()
        {
		    servidor = Properties.Settings.Default.server;
            database = Properties.Settings.Default.database;
            user = Properties.Settings.Default.user;
            pass = Properties.Settings.Default.pass;
            api_key = Properties.Settings.Default.api_key;
            // bool.Parse accepts "True" or "false" in any letter case, with surrounding spaces.
            // Any other text throws FormatException, which Main catches.
            m_has_lcOEM = bool.Parse( Properties.Settings.Default.has_oem );

            // Builds a SQL Server login with user and password. For example, server "SRV" and
            // database "CONTA" give "Server=SRV;Database=CONTA;User Id=...;Password=...;".
            connectionString = $"Server={servidor};Database={database};User Id={user};Password={pass};";
        }

        private static void ConfigurarSettings()
        {
            CifrarConfig();
        }

        /// <summary>
        /// Builds the URL as endpoint + entity + "/" + operation. For example, entity "invoices"
        /// with operation "update/abc" appends "invoices/update/abc". The call blocks on SendAsync
        /// through .Result, so transport errors surface as AggregateException. HTTP error codes are
        /// not checked here. The response is returned undisposed: the caller owns it, and every
        /// caller in this class wraps it in using.
        /// </summary>
        private static HttpResponseMessage CallInvoicerApiForEntity(HttpClient httpClient, HttpMethod method, string token, string endpoint, string entity, string operation, string body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(
                method,
                endpoint + entity + "/" + operation))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // GET requests carry no content. POST, PUT and DELETE always carry the body as
                // UTF-8 application/json, even when the body is an empty string.
                if (method != HttpMethod.Get)
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }
                return httpClient.SendAsync(request).Result;
            }
        }

        /// <summary>
        /// POSTs an empty body to clients/list/1/1000 and deserialises the reply with
        /// DataContractJsonSerializer. When the body is empty it returns a freshly constructed
        /// ClientResponse, so ImportarFacturas checks results for null as well as for zero items.
        /// </summary>
        private static ClientResponse GetListaClientesTraspaso(HttpClient httpClient)
        {
            ClientResponse clientResponse = new ClientResponse();
            using (HttpResponseMessage response = CallInvoicerApiForEntity(httpClient, HttpMethod.Post, api_key, invoicerApiEndpoint, "clients", "list/1/1000", ""))
            {
                // ContentLength is a long? that is null when the header is absent. Since null != 0
                // is true, bodies of unknown length are also parsed. The status code is not
                // checked first, so any error body with content also goes to the serializer.
                if (response.Content.Headers.ContentLength != 0)
                {
                    DataContractJsonSerializer clientResponseSerializer = new DataContractJsonSerializer(typeof(ClientResponse));
                    clientResponse = (ClientResponse)clientResponseSerializer.ReadObject(response.Content.ReadAsStreamAsync().Result);
                }
            }
            return clientResponse;
        }

        /// <summary>
        /// A failed delete is only traced as a warning. The import goes on and the customer stays
        /// in the API, where a later list call may return it again.
        /// </summary>
        private static void DeleteClienteTraspasado(HttpClient httpClient, string referenciaCliente)
        {
            using (HttpResponseMessage response = CallInvoicerApiForEntity(httpClient, HttpMethod.Delete, api_key, invoicerApiEndpoint, "clients", "delete/" + referenciaCliente, ""))
            {
                if(!response.IsSuccessStatusCode)
                {
                    ts.TraceEvent(TraceEventType.Warning, 0, $"El cliente con referencia {referenciaCliente} no ha sido borrado correctamente en el facturador");
                };
            }
        }

        /// <summary>
        /// Asks only for invoices with status 2. UpdateStatusFacturaTraspasada sets status 3 after
        /// an import, so an invoice whose update succeeds no longer matches this filter on later
        /// runs.
        /// </summary>
        private static InvoiceResponse GetListaFacturasTraspaso(HttpClient httpClient)
        {
            InvoiceResponse invoiceResponse = new InvoiceResponse();
            using (HttpResponseMessage response = CallInvoicerApiForEntity(httpClient, HttpMethod.Post, api_key, invoicerApiEndpoint, "invoices", "list/1/1000", "{\"filters\": {\"status\":2}}"))
            {
                if (response.Content.Headers.ContentLength != 0)
                {
                    DataContractJsonSerializer invoiceResponseSerializer = new DataContractJsonSerializer(typeof(InvoiceResponse));
                    invoiceResponse = (InvoiceResponse)invoiceResponseSerializer.ReadObject(response.Content.ReadAsStreamAsync().Result);
                }
            }
            return invoiceResponse;
        }

        /// <summary>
        /// Reads one invoice with GET read/{id_factura} and wraps it in an InvoiceResponse so it
        /// can be handled like a list result. Unlike the list methods, results is never null here:
        /// an empty body gives an empty list.
        /// </summary>
        private static InvoiceResponse GetFacturasTraspasoIndividual(HttpClient httpClient, string id_factura)
        {
            InvoiceResponse invoiceResponse = new InvoiceResponse();
            invoiceResponse.results = new List<Invoice>();
            using (HttpResponseMessage response = CallInvoicerApiForEntity(httpClient, HttpMethod.Get, api_key, invoicerApiEndpoint, "invoices", $"read/{id_factura}", ""))
            {
                if (response.Content.Headers.ContentLength != 0)
                {
                    DataContractJsonSerializer invoiceResponseSerializer = new DataContractJsonSerializer(typeof(Invoice));
                    invoiceResponse.results.Add((Invoice)invoiceResponseSerializer.ReadObject(response.Content.ReadAsStreamAsync().Result));
                }
            }
            return invoiceResponse;
        }

        
        /// <summary>
        /// Moves the invoice to status 3. A failure is only traced, so that invoice stays at status
        /// 2 and the next run lists and stages it again.
        /// </summary>
        private static void UpdateStatusFacturaTraspasada(HttpClient httpClient, string referenciaFactura)
        {
            using (HttpResponseMessage response = CallInvoicerApiForEntity(httpClient, HttpMethod.Put, api_key, invoicerApiEndpoint, "invoices", "update/" + referenciaFactura, "{\"invoice\":{\"status\":3}}"))
            {
                if (!response.IsSuccessStatusCode){
                    ts.TraceEvent(TraceEventType.Warning, 0, $"El estado de la factura con id interno {referenciaFactura} no ha sido correctamente actualizado en el facturador");
                }
            }
            
        }

        /// <summary>
        /// Returns numeroCuentasYCodigosAObtener distinct unused numbers in the 430 range, widened
        /// to the company's account length and returned in ascending order. Each number is meant to
        /// serve as both the customer code and its ledger account. It throws ArgumentException if
        /// the range runs out before all are found. ImportarFacturas calls it before staging a
        /// company's group, so running out aborts the group before any row is written.
        /// </summary>
        private static List<string> GetCuentasYCodigosLibresParaClientes( CompanyDetails companyDetails, int numeroCuentasYCodigosAObtener)
        {
            List<string> cuentasLibres = new List<string>();

            long minimo_rango_cuenta_cli = 430;
            long maximo_rango_cuenta_cli = 431;

            // Returns 0 when lsysTiposEsp has no row for this company. In that case, or with fewer
            // than 3 digits, the widening loop never runs, the range below is empty, and the first
            // request throws.
            short num_digitos = GetNumDigitosCampo( companyDetails.CodigoEmpresa, "CodigoCuenta");
            int num_ceros_a_incluir = minimo_rango_cuenta_cli.ToString().Length;
            // Appends zeros until the bounds have num_digitos digits. With 9 digits the loop runs
            // 6 times, turning 430 and 431 into 430000000 and 431000000.
            for(int i=0; i< num_digitos-num_ceros_a_incluir; i++)
            {
                minimo_rango_cuenta_cli = minimo_rango_cuenta_cli * 10;
                maximo_rango_cuenta_cli = maximo_rango_cuenta_cli * 10;
            }
            string cuenta_obtenida = "";

            // Drops both round ends, so with 9 digits the candidates are 430000001 to 430999999
            // inclusive.
            minimo_rango_cuenta_cli = minimo_rango_cuenta_cli + 1;
            maximo_rango_cuenta_cli = maximo_rango_cuenta_cli - 1;
            // Existing customers are loaded once. The list is not updated with the numbers handed
            // out here; distinctness comes from the shared counter instead.
            List<ClientDetails> todos_los_clientes = GetAllClientsDetails(connectionString, companyDetails.CodigoEmpresa);
            // Declared outside the outer loop, so each search resumes after the last number
            // checked and the same number is never returned twice. For example, if 430000001 is
            // taken and 430000002 is free, the first pick is 430000002 and the next search starts
            // at 430000003.
            long contador_de_cuenta_candidata = 0;
            for (int i = 0; i < numeroCuentasYCodigosAObtener; i++)
            {
                bool encuentra_cuenta_valida = false;
                while(!encuentra_cuenta_valida && contador_de_cuenta_candidata <= (maximo_rango_cuenta_cli-minimo_rango_cuenta_cli))
                {
                    string cuenta_candidata = (minimo_rango_cuenta_cli + contador_de_cuenta_candidata).ToString();
                    // A candidate is rejected if it equals either the customer code or the account
                    // code of any existing customer. Both are compared as strings, so stored codes
                    // with a different number of digits never match.
                    if (!todos_los_clientes.Any(cli_details => (cli_details.CodigoClienteProveedor == cuenta_candidata) || cli_details.CodigoCuenta == cuenta_candidata))
                    {
                        cuenta_obtenida = cuenta_candidata;
                        encuentra_cuenta_valida = true;
                    }
                    // Se busca hasta que se encuentra una cuenta y código válidos o se hayan consumido ya todas las cuentas posibles
                    contador_de_cuenta_candidata++;
                }

                if (!encuentra_cuenta_valida)
                {
                    throw new ArgumentException("Se ha alcanzado el límite de cuentas de cliente. No hay cuentas disponibles para nuevas altas");
                }

                cuentasLibres.Add(cuenta_obtenida);
            }

            return cuentasLibres;
        }

        /// <summary>
        /// Forces an account code to num_digitos characters. A dot after the first character marks
        /// where zeros go: every dot is turned into "0" and any padding is inserted at the dot's
        /// position. Without a dot, padding goes at the end. For example, with 9 digits "4770.21"
        /// becomes "4770021" and then "477000021". Codes that are too long lose characters starting
        /// at index 4.
        /// </summary>
        private static string AjustarDigitosCuenta(int num_digitos, string cuenta)
        {
            string cad = cuenta;
            int ind = 0;
            // Only a dot after the first character counts. A leading dot gives index 0, so it is
            // neither replaced nor used as the insertion point.
            int index_punto = cad.IndexOf(".");
            if (index_punto > 0)
            {
                ind = index_punto;
                cad = cad.Replace(".", "0");
            }
            else
            {
                ind = cad.Length;
            }
            int lenactual = cad.Length;
            int diferencia = lenactual - num_digitos;
            if (diferencia != 0)
            {
                if (diferencia > 0)
                {
                    // Throws when the code has a dot and the characters from one before the dot to
                    // the end are fewer than those to be removed.
                    if (index_punto > 0 && lenactual - (index_punto - 1) < diferencia)
                    {
                        throw new ArgumentException($"Error al ajustar la longitud de la cuenta: '{cuenta}' a {num_digitos} digitos. Se intentan eliminar más digitos de los disponibles desde el punto.");
                    }
                    // Trimming always starts at index 4, wherever the dot was. For example, 6
                    // digits and "47700000" give Remove(4, 2) and "477000". A code shorter than 4
                    // characters that still needs trimming makes Remove throw
                    // ArgumentOutOfRangeException.
                    ind = 4;
                    cad = cad.Remove(ind, lenactual - num_digitos);
                }
                else
                {
                    // Runs once for each missing digit. diferencia -2 inserts two zeros at ind,
                    // which is the dot's position or the end of the string.
                    for (int i = 0; i > diferencia; i--)
                    {
                        cad = cad.Insert(ind, "0");
                    }
                }
            }
            return cad;
        }

        /// <summary>
        /// Looks up the configured length of a field type for a company. It returns the last row
        /// read, or 0 when no row matches; callers use this as the account length.
        /// </summary>
        private static short GetNumDigitosCampo( short codigoEmpresa, string sysIdTipoOrigen )
        {
            short longitud = 0;
            string selectSQL = "SELECT sysLongitud FROM lsysTiposEsp WHERE sysGrupo = @CodigoEmpresa AND sysIdTipoOrigen = @sysIdTipoOrigen;";

            using ( SqlConnection conn = new SqlConnection(connectionString) )
            {
                using ( SqlCommand cmd = new SqlCommand(selectSQL, conn))
                {
                    cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = codigoEmpresa;
                    cmd.Parameters.Add("@sysIdTipoOrigen", System.Data.SqlDbType.VarChar).Value = sysIdTipoOrigen;
                    cmd.Connection.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            longitud = reader.GetInt16(0);
                        }
                        return longitud;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the two import phases in order, customers and then invoices. Each phase groups API
        /// records by company and stages each group under its own Guid. It then runs ConectorLCOEM
        /// for that Guid and only afterwards deletes or updates the API records. If staging or the
        /// import run throws, the API records of the group in progress and of every later group are
        /// left untouched, so they are fetched again on the next run.
        /// </summary>
        private static void ImportarFacturas( ProgressBar progress )
        {
            ConectorLCOEM lcoem = null;

            try
            {
                if ( m_has_lcOEM )
                {
                    // Created once and reused for every company group of both phases. The finally
                    // block closes it.
                    lcoem = new ConectorLCOEM();
                }
                else
                {
                    throw new ArgumentException("No dispone del módulo Enlace Alvilia Facturador que permite la importación automática de facturas. Contacte con su proveedor Sage.");
                }

                // The cast makes this 0.333…; 1 / 3 in integer arithmetic would be 0.
                progress.Report((double)1 / 3);
                // One client instance serves every API call of both phases.
                HttpClient httpClient = new HttpClient();
                CompanyDetails companyDetails = null;
                // Comienza el proceso de traspaso de clientes
                ts.TraceEvent(TraceEventType.Information, 0, "Consultando si hay clientes para traspasar.");
                ClientResponse clientesParaTraspasar = GetListaClientesTraspaso(httpClient);
                if (clientesParaTraspasar.results == null || clientesParaTraspasar.results.Count() == 0)
                {
                    ts.TraceEvent(TraceEventType.Information, 0, "La consulta no ha devuelto clientes pendientes de traspasar");
                }
                else
                {
                    // Each company code becomes its own batch with its own Guid, company lookup
                    // and run of the import.
                    foreach (var clientes_agrupados_por_company in clientesParaTraspasar.results.GroupBy(cli => cli.CodigoEmpresa))
                    {
                        short empresa = clientes_agrupados_por_company.Key;
                        Guid id_proceso_traspaso_clientes = Guid.NewGuid();
                        companyDetails = GetCompanyDetails(connectionString, empresa.ToString(CultureInfo.InvariantCulture.NumberFormat));
                        List<string> referenciasClientesTraspaso = new List<string>();

                        // All accounts for the group are reserved before any row is staged. The
                        // list holds exactly one number per customer, so the removals below never
                        // empty it early.
                        List<string> cuentasLibresClientes = GetCuentasYCodigosLibresParaClientes(companyDetails, clientes_agrupados_por_company.Count());
                        foreach (Client cliente in clientes_agrupados_por_company)
                        {
                            ts.TraceEvent(TraceEventType.Information, 0, $"Procesando cliente ({cliente.ClienteProveedor}).");

                            // Takes the lowest remaining number, so customers receive accounts in
                            // the order the API returned them.
                            string cuenta_cliente_a_utilizar = cuentasLibresClientes.ElementAt(0);
                            cuentasLibresClientes.RemoveAt(0);

                            // The same number is used as the customer code and the ledger account.
                            // GuardaClienteEnTmpIMEs writes both from these fields.
                            cliente.CodigoClienteProveedor = cuenta_cliente_a_utilizar;
                            cliente.CodigoCuenta = cuenta_cliente_a_utilizar;
                            // Also truncates this Client's text fields in place, through
                            // AjustaCamposClienteParaInsercion.
                            GuardaClienteEnTmpIMEs(cliente, id_proceso_traspaso_clientes, companyDetails);
                            referenciasClientesTraspaso.Add(cliente._id);
                        }

                        // Always true here, because the method already threw when m_has_lcOEM was
                        // false, so lcoem is not null.
                        if (m_has_lcOEM)
                        {
                            ts.TraceEvent(TraceEventType.Information, 0, $"Ejecutando LC_OEM para el proceso ({id_proceso_traspaso_clientes.ToString()}).");
                            lcoem.configureLCOEM(companyDetails.CodigoEmpresa.ToString(CultureInfo.InvariantCulture.NumberFormat), "OEM", "OEM", "", servidor, database);
                            // The Guid passed here is the IdProcesoIME written into every staged
                            // row of this group, which ties the run to exactly this batch.
                            lcoem.ejecuta("LCCImExP.LcImExProceso", "ImportaIME", id_proceso_traspaso_clientes.ToString(), "0", "1", "2");
                        }

                        // Deletion happens only after ejecuta returns. If the run throws, these
                        // customers stay in the API for the next attempt.
                        foreach (string referenciaCliente in referenciasClientesTraspaso)
                        {
                            DeleteClienteTraspasado(httpClient, referenciaCliente);
                        }
                    }
                }

                // Comienza el proceso de traspaso de facturas
                progress.Report((double)2 / 3);
                // Runs after the customer phase because GuardaFacturaEnTmpIMEs looks each
                // invoice's customer up by VAT number in ClientesContaPGC and throws when none is
                // found.
                InvoiceResponse facturasParaTraspasar = GetListaFacturasTraspaso(httpClient);
                if (facturasParaTraspasar.results == null || facturasParaTraspasar.results.Count() == 0)
                {
                    ts.TraceEvent(TraceEventType.Information, 0, "La consulta no ha devuelto facturas pendientes de traspasar");
                }
                else
                {
                    // Grouped by the company code string from the invoice. GetCompanyDetails
                    // parses it to short, so a non-numeric code throws FormatException.
                    foreach (var facturas_agrupadas_por_company in facturasParaTraspasar.results.GroupBy(fac => fac.sage_data.company_code))
                    {
                        string empresa = facturas_agrupadas_por_company.Key;
                        Guid id_proceso_traspaso_facturas = Guid.NewGuid();
                        companyDetails = GetCompanyDetails(connectionString, empresa);
                        List<string> referenciasFacturasTraspaso = new List<string>();

                        // Read once per company and passed down so every VAT, surcharge and
                        // retention account of the batch is padded or trimmed to the same length.
                        short num_digitos_cuentas = GetNumDigitosCampo(companyDetails.CodigoEmpresa, "CodigoCuenta");

                        // Generamos un contador simulado que necesitamos para el asiento, y lo inicializamos a 0.
                        // Este contador se usa como si fuera el número de asiento. Pero es únicamente un contador dentro de TmpIME_MovConta,
                        // porque el número de Asiento final será asignado por Sage una vez importado en los ficheros finales.
                        int contador_asiento_simulado = 0;

                        foreach (Invoice factura in facturas_agrupadas_por_company)
                        {
                            ts.TraceEvent(TraceEventType.Information, 0, $"Procesando factura de importación ({factura.invoice_number}).");
                            referenciasFacturasTraspaso.Add(factura._id);
                            // Each invoice gets the next counter value. All rows written for one
                            // invoice share it as Asiento, and the next invoice starts a new one.
                            GuardaFacturaEnTmpIMEs(factura, id_proceso_traspaso_facturas, contador_asiento_simulado, factura.invoice_number, companyDetails, num_digitos_cuentas);
                            contador_asiento_simulado++;
                        }

                        if (m_has_lcOEM)
                        {
                            ts.TraceEvent(TraceEventType.Information, 0, $"Ejecutando LC_OEM para el proceso ({id_proceso_traspaso_facturas.ToString()}).");
                            lcoem.configureLCOEM(companyDetails.CodigoEmpresa.ToString(CultureInfo.InvariantCulture.NumberFormat), "OEM", "OEM", "", servidor, database );
                            lcoem.ejecuta("LCCImExP.LcImExProceso", "ImportaIME", id_proceso_traspaso_facturas.ToString(), "0", "1", "2");
                        }

                        // Invoices are set to status 3 only after the import run for their batch
                        // has returned.
                        foreach (string referenciaFactura in referenciasFacturasTraspaso)
                        {
                            UpdateStatusFacturaTraspasada(httpClient, referenciaFactura);
                        }
                    }
                }
                progress.Report(1.0);
            }
            catch (Exception ex)
            {
                // The exception is passed on, so LanzaImportacion skips its closing messages and
                // Main traces it as Critical.
                throw ex;
            }
            finally
            {
                // lcoem is null only when the module check threw, so close runs whenever the
                // connector was created, on success or failure.
                if ( lcoem != null )
                {
                    lcoem.close();
                }
            }
        }

        

        /// <summary>
        /// Folds invoice lines into one summary line per tax code and adds that code's VAT and
        /// surcharge accounts, padded or trimmed to num_digitos_cuentas. For example, two lines
        /// with code "1", bases 100 and 50 and VAT 21 and 10.5 become one line with base 150 and
        /// VAT 31.5. GuardaFacturaEnTmpIMEs uses these summaries for the numbered VAT columns and
        /// for the VAT and surcharge rows.
        /// </summary>
        private static List< InvoiceLine > AgrupaConceptosPorIva(List< InvoiceLine > lista_conceptos, CompanyDetails company_details, short num_digitos_cuentas)
        {
            List< InvoiceLine > res = new List< InvoiceLine>();
            var agrupado_por_tax_code = lista_conceptos.GroupBy(con => con.sage_data.tax_code);
            foreach (var conceptos_agrupados in agrupado_por_tax_code)
            {
                InvoiceLine nuevo_concepto = new InvoiceLine();
                nuevo_concepto.sage_data = new InvoiceSageData();
                nuevo_concepto.sage_data.tax_code = conceptos_agrupados.Key;

                // The tax code string must parse as Int16, or FormatException aborts the invoice.
                // The accounts are read for the company's territory, not the customer's.
                VatDetail vat_details = GetVatDetails(connectionString, Int16.Parse(nuevo_concepto.sage_data.tax_code, CultureInfo.InvariantCulture.NumberFormat), company_details.CodigoTerritorio);
                nuevo_concepto.vat_account = AjustarDigitosCuenta(num_digitos_cuentas, vat_details.CuentaIvaRepercutido);
                nuevo_concepto.recargo_account = AjustarDigitosCuenta(num_digitos_cuentas, vat_details.CuentaRecargo);

                decimal vat_percent = 0;
                decimal surcharge_percent = 0;
                decimal tax_base = 0;
                decimal vat_amount = 0;
                decimal surcharge_amount = 0;

                foreach (InvoiceLine con in conceptos_agrupados)
                {
                    // Percentages are overwritten on each pass, so the summary keeps the values of
                    // the last line in the group. The amounts are summed.
                    vat_percent = con.vat_percent;
                    surcharge_percent = con.surcharge_percent;
                    tax_base += con.tax_base;
                    vat_amount += con.vat_amount;
                    surcharge_amount += con.surcharge_amount;
                }
                nuevo_concepto.vat_percent = vat_percent;
                nuevo_concepto.surcharge_percent = surcharge_percent;
                nuevo_concepto.tax_base = tax_base;
                nuevo_concepto.vat_amount = vat_amount;
                nuevo_concepto.surcharge_amount = surcharge_amount;

                res.Add(nuevo_concepto);
            }
            return res;
        }


        /// <summary>
        /// Cuts text fields to fixed maximum lengths, changing the passed Client itself. For
        /// example, a 20-character CifDni keeps its first 13 characters. Each field is read through
        /// Length, so a null field throws NullReferenceException.
        /// </summary>
        private static void AjustaCamposClienteParaInsercion(Client cliente)
        {
            int num_car_dni = 13;
            int num_car_razon_social = 35;
            int num_car_via_publica = 40;
            int num_car_numero_1 = 4;
            int num_car_numero_2 = 4;
            int num_car_escalera = 2;
            int num_car_piso = 2;
            int num_car_puerta = 2;
            int num_car_letra = 2;
            int num_car_codigo_postal = 8;
            int num_car_teléfono = 15;
            int num_car_email = 250;

            if (cliente.CifDni.Length > num_car_dni)
            {
                cliente.CifDni = cliente.CifDni.Remove(num_car_dni);
            }

            if (cliente.ClienteProveedor.Length > num_car_razon_social)
            {
                cliente.ClienteProveedor = cliente.ClienteProveedor.Remove(num_car_razon_social);
            }

            if (cliente.ViaPublica.Length > num_car_via_publica)
            {
                cliente.ViaPublica = cliente.ViaPublica.Remove(num_car_via_publica);
            }

            if (cliente.Numero1.Length > num_car_numero_1)
            {
                cliente.Numero1 = cliente.Numero1.Remove(num_car_numero_1);
            }

            if (cliente.Numero2.Length > num_car_numero_2)
            {
                cliente.Numero2 = cliente.Numero2.Remove(num_car_numero_2);
            }

            if (cliente.Escalera.Length > num_car_escalera)
            {
                cliente.Escalera = cliente.Escalera.Remove(num_car_escalera);
            }

            if (cliente.Piso.Length > num_car_piso)
            {
                cliente.Piso = cliente.Piso.Remove(num_car_piso);
            }

            if (cliente.Puerta.Length > num_car_puerta)
            {
                cliente.Puerta = cliente.Puerta.Remove(num_car_puerta);
            }

            if (cliente.Letra.Length > num_car_letra)
            {
                cliente.Letra = cliente.Letra.Remove(num_car_letra);
            }

            if (cliente.CodigoPostal.Length > num_car_codigo_postal)
            {
                cliente.CodigoPostal = cliente.CodigoPostal.Remove(num_car_codigo_postal);
            }

            if (cliente.Telefono.Length > num_car_teléfono)
            {
                cliente.Telefono = cliente.Telefono.Remove(num_car_teléfono);
            }

            if (cliente.Email1.Length > num_car_email)
            {
                cliente.Email1 = cliente.Email1.Remove(num_car_email);
            }
        }

        /// <summary>
        /// Stages one customer as two rows under the same IdProcesoIME: an account row in
        /// TmpIME_PlanCuentasPGC and a full record in TmpIME_ClientesProveedores. Both inserts use
        /// one connection and no transaction, so if the second one fails the account row is already
        /// written.
        /// </summary>
        private static void GuardaClienteEnTmpIMEs(Client cliente, Guid id_proceso_lcoem_clientes, CompanyDetails companyDetails)
        {
            // Runs first so that every value bound below, including the CifEuropeo concatenation,
            // uses the truncated fields.
            AjustaCamposClienteParaInsercion(cliente);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(string.Empty, conn))
                {
                    cmd.Connection.Open();
                    cmd.CommandTimeout = 90;

                    cmd.CommandText = $@"INSERT INTO TmpIME_PlanCuentasPGC (CodigoEmpresa, CodigoCuenta, Cuenta, ClienteOProveedor, IdProcesoIME)
                                                VALUES (@CodigoEmpresa, @CodigoCuenta, @Cuenta, @ClienteOProveedor, @IdProcesoIME)";
                    cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = companyDetails.CodigoEmpresa;
                    cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = cliente.CodigoCuenta;
                    cmd.Parameters.Add("@Cuenta", System.Data.SqlDbType.VarChar).Value = cliente.ClienteProveedor;
                    cmd.Parameters.Add("@ClienteOProveedor", System.Data.SqlDbType.VarChar).Value = "C";
                    cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_lcoem_clientes;
                    cmd.ExecuteNonQuery();
                    // The second statement reuses names such as @CodigoEmpresa. Without this
                    // Clear, the collection would hold two parameters with the same name.
                    cmd.Parameters.Clear();

                    cmd.CommandText = $@"INSERT INTO TmpIME_ClientesProveedores( CodigoEmpresa, ClienteOProveedor, CodigoClienteProveedor, RazonSocial, RazonSocial2, Nombre, CodigoCuenta, 
                                                                            CifDni, CifEuropeo, CodigoSigla, ViaPublica, Numero1, Numero2, Escalera, 
                                                                            Piso, Puerta, Letra, CodigoPostal, CodigoMunicipio, Municipio, ColaMunicipio, 
                                                                            CodigoProvincia, Provincia, CodigoNacion, Nacion, Telefono, CodigoTransaccion, CodigoRetencion,
                                                                            Deducible, CodigoIva, Exclusion347, Email1, CodigoCategoriaCliente_, IdProcesoIME, CodigoTerritorio, 
                                                                            SiglaNacion, PersonaFisicaJuridica, TipoCif )
                                                                    VALUES ( @CodigoEmpresa, @ClienteOProveedor, @CodigoClienteProveedor, @RazonSocial, @RazonSocial2, @Nombre, @CodigoCuenta, 
                                                                            @CifDni, @CifEuropeo, @CodigoSigla, @ViaPublica, @Numero1, @Numero2, @Escalera, 
                                                                            @Piso, @Puerta, @Letra, @CodigoPostal, @CodigoMunicipio, @Municipio, @ColaMunicipio, 
                                                                            @CodigoProvincia, @Provincia, @CodigoNacion, @Nacion, @Telefono, @CodigoTransaccion, @CodigoRetencion,
                                                                            @Deducible, @CodigoIva, @Exclusion347, @Email1, @CodigoCategoriaCliente_, @IdProcesoIME, @CodigoTerritorio, 
                                                                            @SiglaNacion, @PersonaFisicaJuridica, @TipoCif)";
                    cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = companyDetails.CodigoEmpresa;
                    cmd.Parameters.Add("@ClienteOProveedor", System.Data.SqlDbType.VarChar).Value = "C";
                    cmd.Parameters.Add("@CodigoClienteProveedor", System.Data.SqlDbType.VarChar).Value = cliente.CodigoClienteProveedor;
                    cmd.Parameters.Add("@RazonSocial", System.Data.SqlDbType.VarChar).Value = cliente.ClienteProveedor;
                    cmd.Parameters.Add("@RazonSocial2", System.Data.SqlDbType.VarChar).Value = cliente.ClienteProveedor;
                    cmd.Parameters.Add("@Nombre", System.Data.SqlDbType.VarChar).Value = cliente.ClienteProveedor;
                    cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = cliente.CodigoCuenta;
                    cmd.Parameters.Add("@CifDni", System.Data.SqlDbType.VarChar).Value = cliente.CifDni;
                    // Prefixes the truncated CifDni with CIFeuropeo, and the same CIFeuropeo value
                    // is also written on its own as SiglaNacion.
                    cmd.Parameters.Add("@CifEuropeo", System.Data.SqlDbType.VarChar).Value = cliente.CIFeuropeo + cliente.CifDni;
                    cmd.Parameters.Add("@CodigoSigla", System.Data.SqlDbType.VarChar).Value = cliente.CodigoSigla;
                    cmd.Parameters.Add("@ViaPublica", System.Data.SqlDbType.VarChar).Value = cliente.ViaPublica;
                    cmd.Parameters.Add("@Numero1", System.Data.SqlDbType.VarChar).Value = cliente.Numero1;
                    cmd.Parameters.Add("@Numero2", System.Data.SqlDbType.VarChar).Value = cliente.Numero2;
                    cmd.Parameters.Add("@Escalera", System.Data.SqlDbType.VarChar).Value = cliente.Escalera;
                    cmd.Parameters.Add("@Piso", System.Data.SqlDbType.VarChar).Value = cliente.Piso;
                    cmd.Parameters.Add("@Puerta", System.Data.SqlDbType.VarChar).Value = cliente.Puerta;
                    cmd.Parameters.Add("@Letra", System.Data.SqlDbType.VarChar).Value = cliente.Letra;
                    cmd.Parameters.Add("@CodigoPostal", System.Data.SqlDbType.VarChar).Value = cliente.CodigoPostal;
                    cmd.Parameters.Add("@CodigoMunicipio", System.Data.SqlDbType.VarChar).Value = cliente.CodigoMunicipio;
                    cmd.Parameters.Add("@Municipio", System.Data.SqlDbType.VarChar).Value = cliente.Municipio;
                    cmd.Parameters.Add("@ColaMunicipio", System.Data.SqlDbType.VarChar).Value = cliente.ColaMunicipio;
                    cmd.Parameters.Add("@CodigoProvincia", System.Data.SqlDbType.VarChar).Value = cliente.CodigoProvincia;
                    cmd.Parameters.Add("@Provincia", System.Data.SqlDbType.VarChar).Value = cliente.Provincia;
                    cmd.Parameters.Add("@CodigoNacion", System.Data.SqlDbType.SmallInt).Value = cliente.CodigoNacion;
                    cmd.Parameters.Add("@Nacion", System.Data.SqlDbType.VarChar).Value = cliente.Nacion;
                    cmd.Parameters.Add("@Telefono", System.Data.SqlDbType.VarChar).Value = cliente.Telefono;
                    cmd.Parameters.Add("@CodigoTransaccion", System.Data.SqlDbType.TinyInt).Value = cliente.CodigoTransaccion;
                    cmd.Parameters.Add("@CodigoRetencion", System.Data.SqlDbType.SmallInt).Value = cliente.CodigoRetencion;
                    cmd.Parameters.Add("@Deducible", System.Data.SqlDbType.SmallInt).Value = -1;
                    cmd.Parameters.Add("@CodigoIva", System.Data.SqlDbType.SmallInt).Value = cliente.TipoIva;
                    cmd.Parameters.Add("@Exclusion347", System.Data.SqlDbType.SmallInt).Value = 0;
                    cmd.Parameters.Add("@Email1", System.Data.SqlDbType.VarChar).Value = cliente.Email1;
                    cmd.Parameters.Add("@CodigoCategoriaCliente_", System.Data.SqlDbType.VarChar).Value = "CLI";
                    cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_lcoem_clientes;
                    cmd.Parameters.Add("@CodigoTerritorio", System.Data.SqlDbType.SmallInt).Value = cliente.CodigoTerritorio;
                    cmd.Parameters.Add("@SiglaNacion", System.Data.SqlDbType.VarChar).Value = cliente.CIFeuropeo;
                    cmd.Parameters.Add("@PersonaFisicaJuridica", System.Data.SqlDbType.VarChar).Value = "F";
                    cmd.Parameters.Add("@TipoCif", System.Data.SqlDbType.VarChar).Value = "C";

                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
            }
        }

        /// <summary>
        /// Writes one invoice as a set of TmpIME_MovConta rows that share Asiento =
        /// contador_asiento_simulado. The first row holds the customer charge and the invoice
        /// register data. It is followed by a retention row, one VAT row per tax group, a surcharge
        /// row where needed, one row per expense and one base row per original line. A corrective
        /// invoice (type "R") swaps D and H on every row and negates every amount.
        /// </summary>
        private static void GuardaFacturaEnTmpIMEs(Invoice factura, Guid id_proceso_oem,
                                                    int contador_asiento_simulado, int numero_factura, CompanyDetails company_details,
                                                    short num_digitos_cuentas )
        {
            // The customer is found by the VAT number the invoice is addressed to. When no row
            // matches, CodigoClienteProveedor stays null and the whole import stops with
            // ArgumentException.
            ClientDetails cliente_details = GetClientDetails(connectionString, company_details.CodigoEmpresa, factura.invoice_to.vat_number);
            if (cliente_details.CodigoClienteProveedor is null)
            {
                throw new ArgumentException("No se ha encontrando al cliente especificado. Por favor, póngase en contacto con soporte Alvilia.");
            }
            // Transaction code 33 on the customer switches this invoice to the intracommunity
            // path. It then has zero VAT in every slot, uses codigoIvaIsp, has no retention or VAT
            // rows, and is recorded with its subtotal.
            bool es_intracomunitaria = cliente_details.CodigoTransaccion == 33;

            // Retention applies only when the invoice carries a retention account. The retention
            // columns and row are also skipped for intracommunity invoices.
            bool es_con_retencion = factura.sage_data.IRPF_accounting != null;
            bool es_rectificativa = factura.type == "R";

            List<InvoiceLine> conceptos_resumidos = AgrupaConceptosPorIva(factura.lines, company_details, num_digitos_cuentas);
            // ParseExact needs the literal time part T00:00:00.000Z. Any other time or precision
            // throws FormatException and stops the import.
            DateTime fecha_asiento = DateTime.ParseExact(factura.billing_date, "yyyy-MM-ddT00:00:00.000Z", CultureInfo.InvariantCulture.DateTimeFormat).ToUniversalTime();
            DateTime fecha_vencimiento = DateTime.ParseExact(factura.expiration_date, "yyyy-MM-ddT00:00:00.000Z", CultureInfo.InvariantCulture.DateTimeFormat).ToUniversalTime();
            // The fiscal year and period come from the billing date. For a corrective invoice, the
            // year of the original is looked up separately from its own date.
            Periodo periodo_factura = GetPeriodoByFecha(connectionString, company_details.CodigoEmpresa, fecha_asiento);
            short ejercicio = periodo_factura.ejercicio;
            short periodo = periodo_factura.numeroPeriodo;
            short tipoAnalitica = 1;
            short CodigoEmpresa = company_details.CodigoEmpresa;
            // For example, set "A" and number 125 give "Ntra.Fra.Num.: A125". Anything past 40
            // characters is cut off, as with the customer's reference below.
            string facturaComentario = $"Ntra.Fra.Num.: {factura.invoice_set}{numero_factura}";
            if( facturaComentario.Length > 40 )
            {
                facturaComentario = facturaComentario.Remove(40);
            }
            string suFacturaNo = factura.reference;
            if (suFacturaNo.Length > 40)
            {
                suFacturaNo = suFacturaNo.Remove(40);
            }
            // En sage no se informan base imponible y el total de la factura cuando una 
            // factura es de tipo intracomunitaria. Para estas facturas el campo ImporteFactura
            // se calcula sumando la base de los diferentes conceptos iva
            decimal importe_factura = factura.total;
            if (es_intracomunitaria)
            {
                importe_factura = factura.subtotal;
            }

            DateTime fecha_factura_original = DateTime.UtcNow;
            string serie_factura_original = string.Empty;
            string numero_factura_original = string.Empty;
            Int16 ejercicio_factura_original = 0;
            if (es_rectificativa)
            {
                fecha_factura_original = DateTime.ParseExact(factura.sage_data.original_billing_date, "yyyy-MM-ddT00:00:00.000Z", CultureInfo.InvariantCulture.DateTimeFormat).ToUniversalTime();
                ejercicio_factura_original = GetPeriodoByFecha(connectionString, company_details.CodigoEmpresa, fecha_factura_original).ejercicio;
                serie_factura_original = factura.sage_data.original_invoice_set;
                numero_factura_original = factura.sage_data.original_invoice_number;
            }

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(string.Empty, conn))
                {
                    cmd.Connection.Open();
                    cmd.CommandTimeout = 90;

                    // The column list and the VALUES list are built by two sequences of appends
                    // that must stay in the same order with the same conditions. Each fragment
                    // ends in a comma so the next one continues the list, and only the closing
                    // fragment has none. Parameters bind by name, so the order of the
                    // Parameters.Add calls does not matter.
                    cmd.CommandText = $@"INSERT INTO TmpIME_MovConta( Ejercicio, CodigoEmpresa, Asiento, CargoAbono, CodigoCuenta, Contrapartida, FechaAsiento,
                                            DocumentoConta, Comentario, ImporteAsiento, FechaVencimiento, NumeroPeriodo,
                                            IdProcesoIME,
                                            TipoCarteraIME, TipoAnaliticaIME, StatusTraspasadoIME, TipoImportacionIME,";
                    // One set of eight numbered columns per tax group. Two tax codes give BaseIva1
                    // to CodigoIva1 and BaseIva2 to CodigoIva2, and both loops must use this same
                    // count.
                    int num_min_registros_iva_table = conceptos_resumidos.Count();
                    for ( int i = 1; i <= num_min_registros_iva_table; i++)
                    {
                      cmd.CommandText +=  $@"BaseIva{i}, PorBaseCorrectora{i}, PorIva{i}, CuotaIva{i}, PorRecargoEquivalencia{i}, RecargoEquivalencia{i}, CodigoTransaccion{i}, CodigoIva{i},";
                    }
                    cmd.CommandText += $@"Serie, Factura, SuFacturaNo, FechaFactura, ImporteFactura, TipoFactura, EjercicioFactura, CodigoCuentaFactura, SiglaNacion, CifDni, Nombre, FechaOperacion,";
                    // The same three conditions guard the VALUES fragments and the Parameters.Add
                    // calls below. Changing one without the others leaves a column without a value
                    // or a parameter that is never used.
                    if (!es_intracomunitaria && es_con_retencion)
                    {
                        cmd.CommandText += $@"CodigoRetencion, BaseRetencion, PorRetencion, ImporteRetencion,";
                    }
                    if (es_intracomunitaria)
                    {
                        cmd.CommandText += $@"Intracomunitaria,";
                    }
                    if (es_rectificativa)
                    {
                        cmd.CommandText += $@"AbonoIva, EjercicioFacturaOriginal, SerieFacturaOriginal, NumeroFacturaOriginal, FechaFacturaOriginal, TipoRectificativa, ClaveOperacionFactura_,";
                    }
                    cmd.CommandText += $@"CodigoTerritorio, Previsiones, MantenerAsiento)
                                            VALUES (@Ejercicio, @CodigoEmpresa, @Asiento, @CargoAbono, @CodigoCuenta, @Contrapartida, @FechaAsiento, 
                                            @DocumentoConta, @Comentario, @ImporteAsiento, @FechaVencimiento, @NumeroPeriodo, 
                                            @IdProcesoIME, @TipoCarteraIME, @TipoAnaliticaIME, @StatusTraspasadoIME, @TipoImportacionIME,";
                    for (int i = 1; i <= num_min_registros_iva_table; i++)
                    {
                        cmd.CommandText += $@"@BaseIva{i}, @PorBaseCorrectora{i}, @PorIva{i}, @CuotaIva{i}, @PorRecargoEquivalencia{i}, @RecargoEquivalencia{i}, @CodigoTransaccion{i}, @CodigoIva{i},";
                    }
                    cmd.CommandText += $@"@Serie, @Factura, @SuFacturaNo, @FechaFactura, @ImporteFactura, @TipoFactura, @EjercicioFactura, @CodigoCuentaFactura, @SiglaNacion, @CifDni, @Nombre, @FechaOperacion,";
                    if (!es_intracomunitaria && es_con_retencion)
                    {
                        cmd.CommandText += $@"@CodigoRetencion, @BaseRetencion, @PorRetencion, @ImporteRetencion,";
                    }
                    if (es_intracomunitaria)
                    {
                        cmd.CommandText += $@"@Intracomunitaria,";
                    }
                    if (es_rectificativa)
                    {
                        cmd.CommandText += $@"@AbonoIva,@EjercicioFacturaOriginal, @SerieFacturaOriginal, @NumeroFacturaOriginal, @FechaFacturaOriginal, @TipoRectificativa, @ClaveOperacionFactura_,";
                    }
                    cmd.CommandText += $@"@CodigoTerritorio, @Previsiones, @MantenerAsiento)";

                    cmd.Parameters.Add("@Ejercicio", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                    cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = CodigoEmpresa;
                    cmd.Parameters.Add("@Asiento", System.Data.SqlDbType.Int).Value = contador_asiento_simulado;
                    // The customer row is a debit (D) with the invoice amount, or a credit (H)
                    // with the negated amount for a corrective invoice. The rows written later use
                    // the opposite side.
                    cmd.Parameters.Add("@CargoAbono", System.Data.SqlDbType.VarChar).Value = (es_rectificativa) ? "H" : "D";
                    cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = cliente_details.CodigoCuenta;
                    cmd.Parameters.Add("@Contrapartida", System.Data.SqlDbType.VarChar).Value = "";
                    cmd.Parameters.Add("@FechaAsiento", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                    cmd.Parameters.Add("@DocumentoConta", System.Data.SqlDbType.VarChar).Value = "Alvilia";
                    cmd.Parameters.Add("@Comentario", System.Data.SqlDbType.VarChar).Value = facturaComentario;
                    // For example, a corrective invoice with total 121 is recorded on the H side
                    // with ImporteAsiento -121.
                    cmd.Parameters.Add("@ImporteAsiento", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? importe_factura * -1 : importe_factura;
                    cmd.Parameters.Add("@FechaVencimiento", System.Data.SqlDbType.DateTime).Value = fecha_vencimiento;
                    cmd.Parameters.Add("@NumeroPeriodo", System.Data.SqlDbType.SmallInt).Value = periodo;
                    cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_oem;
                    cmd.Parameters.Add("@TipoCarteraIME", System.Data.SqlDbType.SmallInt).Value = tipoAnalitica;
                    cmd.Parameters.Add("@TipoAnaliticaIME", System.Data.SqlDbType.SmallInt).Value = 1;
                    cmd.Parameters.Add("@StatusTraspasadoIME", System.Data.SqlDbType.TinyInt).Value = 0;
                    cmd.Parameters.Add("@TipoImportacionIME", System.Data.SqlDbType.TinyInt).Value = 0;

                    // Slot i is filled from the i-th tax group, in the order GroupBy first met
                    // each tax code in the invoice lines.
                    for (int i = 1; i <= num_min_registros_iva_table; i++)
                    {
                        InvoiceLine concepto = conceptos_resumidos.ElementAt(i-1);

                        if (!es_intracomunitaria)
                        {
                            cmd.Parameters.Add("@BaseIva"+i.ToString(), System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.tax_base * -1 : concepto.tax_base;
                            cmd.Parameters.Add("@CodigoTransaccion" + i.ToString(), System.Data.SqlDbType.TinyInt).Value = 1;
                            cmd.Parameters.Add("@PorBaseCorrectora" + i.ToString(), System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@PorIva" + i.ToString(), System.Data.SqlDbType.Decimal).Value = concepto.vat_percent;
                            cmd.Parameters.Add("@CuotaIva" + i.ToString(), System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.vat_amount * -1 : concepto.vat_amount;
                            cmd.Parameters.Add("@PorRecargoEquivalencia" + i.ToString(), System.Data.SqlDbType.Decimal).Value = concepto.surcharge_percent;
                            cmd.Parameters.Add("@RecargoEquivalencia" + i.ToString(), System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.surcharge_amount * -1 : concepto.surcharge_amount;
                            // The tax code string is converted to smallint by SqlClient when the
                            // command runs. It has already passed Int16.Parse in
                            // AgrupaConceptosPorIva.
                            cmd.Parameters.Add("@CodigoIva" + i.ToString(), System.Data.SqlDbType.SmallInt).Value = concepto.sage_data.tax_code;
                        }
                        else
                        {
                            // Intracommunity slots keep only the base amount. The percentages and
                            // amounts are written as 0, the transaction is 33 and the VAT code is
                            // codigoIvaIsp.
                            cmd.Parameters.Add("@BaseIva" + i.ToString(), System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.tax_base * -1 : concepto.tax_base;
                            cmd.Parameters.Add("@CodigoTransaccion" + i.ToString(), System.Data.SqlDbType.TinyInt).Value = 33;
                            cmd.Parameters.Add("@PorBaseCorrectora" + i.ToString(), System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@PorIva" + i.ToString(), System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@CuotaIva" + i.ToString(), System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@PorRecargoEquivalencia" + i.ToString(), System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@RecargoEquivalencia" + i.ToString(), System.Data.SqlDbType.Decimal).Value = 0;
                            cmd.Parameters.Add("@CodigoIva" + i.ToString(), System.Data.SqlDbType.SmallInt).Value = codigoIvaIsp;
                        }
                    }

                    cmd.Parameters.Add("@Serie", System.Data.SqlDbType.VarChar).Value = factura.invoice_set;
                    cmd.Parameters.Add("@Factura", System.Data.SqlDbType.Int).Value = numero_factura;
                    cmd.Parameters.Add("@SuFacturaNo", System.Data.SqlDbType.VarChar).Value = suFacturaNo;
                    cmd.Parameters.Add("@FechaFactura", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                    cmd.Parameters.Add("@ImporteFactura", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? importe_factura * -1 : importe_factura;
                    cmd.Parameters.Add("@TipoFactura", System.Data.SqlDbType.VarChar).Value = "E";
                    cmd.Parameters.Add("@CodigoCuentaFactura", System.Data.SqlDbType.VarChar).Value = cliente_details.CodigoCuenta;
                    cmd.Parameters.Add("@CifDni", System.Data.SqlDbType.VarChar).Value = cliente_details.CifDni;
                    cmd.Parameters.Add("@Nombre", System.Data.SqlDbType.VarChar).Value = cliente_details.ClienteProveedor;

                    if (!es_intracomunitaria && es_con_retencion)
                    {
                        // The retention code is the TiposRetencion row whose percentage equals
                        // IRPF_percent exactly, or 0 when none does. The retention base is the
                        // invoice subtotal.
                        cmd.Parameters.Add("@CodigoRetencion", System.Data.SqlDbType.SmallInt).Value = GetIrpfDetails(connectionString, factura.IRPF_percent);
                        cmd.Parameters.Add("@BaseRetencion", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? factura.subtotal * -1 : factura.subtotal;
                        cmd.Parameters.Add("@PorRetencion", System.Data.SqlDbType.Decimal).Value = factura.IRPF_percent;
                        cmd.Parameters.Add("@ImporteRetencion", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? factura.IRPF_amount * -1 : factura.IRPF_amount;
                    }
                    
                    if (es_rectificativa)
                    {
                        cmd.Parameters.Add("@AbonoIva", System.Data.SqlDbType.SmallInt).Value = -1;
                    }
                    if (es_intracomunitaria)
                    {
                        cmd.Parameters.Add("@Intracomunitaria", System.Data.SqlDbType.SmallInt).Value = -1;
                    }
                    cmd.Parameters.Add("@CodigoTerritorio", System.Data.SqlDbType.SmallInt).Value = company_details.CodigoTerritorio;
                    cmd.Parameters.Add("@SiglaNacion", System.Data.SqlDbType.VarChar).Value = cliente_details.SiglaNacion;
                    if (es_rectificativa)
                    {
                        cmd.Parameters.Add("@EjercicioFacturaOriginal", System.Data.SqlDbType.SmallInt).Value = ejercicio_factura_original;
                        cmd.Parameters.Add("@SerieFacturaOriginal", System.Data.SqlDbType.VarChar).Value = serie_factura_original;
                        // This value is a string; SqlClient converts it to int when the command
                        // runs, so a non-numeric original number makes the insert fail.
                        cmd.Parameters.Add("@NumeroFacturaOriginal", System.Data.SqlDbType.Int).Value = numero_factura_original;
                        cmd.Parameters.Add("@FechaFacturaOriginal", System.Data.SqlDbType.DateTime).Value = fecha_factura_original;
                        cmd.Parameters.Add("@TipoRectificativa", System.Data.SqlDbType.SmallInt).Value = 1;
                    }
                    cmd.Parameters.Add("@EjercicioFactura", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                    cmd.Parameters.Add("@FechaOperacion", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                    cmd.Parameters.Add("@Previsiones", System.Data.SqlDbType.VarChar).Value = "C";
                    cmd.Parameters.Add("@MantenerAsiento", System.Data.SqlDbType.TinyInt).Value = 0;
                    if (es_rectificativa)
                    {
                        cmd.Parameters.Add("@ClaveOperacionFactura_", System.Data.SqlDbType.VarChar).Value = "D";
                    }

                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    
                    // The same command is reused with a shorter column list for the single-account
                    // rows that follow. These rows carry no due date or invoice-register fields,
                    // and each one clears its parameters after executing.
                    cmd.CommandText = $@"INSERT INTO TmpIME_MovConta( Ejercicio, CodigoEmpresa, Asiento, CargoAbono, CodigoCuenta, Contrapartida, FechaAsiento,
                                            DocumentoConta, Comentario, ImporteAsiento, NumeroPeriodo,IdProcesoIME, TipoCarteraIME, TipoAnaliticaIME,
                                            StatusTraspasadoIME, TipoImportacionIME, MantenerAsiento)
                                            VALUES (@Ejercicio, @CodigoEmpresa, @Asiento, @CargoAbono, @CodigoCuenta, @Contrapartida, @FechaAsiento, @DocumentoConta,
                                            @Comentario, @ImporteAsiento, @NumeroPeriodo, @IdProcesoIME, @TipoCarteraIME, @TipoAnaliticaIME,
                                            @StatusTraspasadoIME, @TipoImportacionIME, @MantenerAsiento)";

                    // The retention row sits on the same side as the customer row. Its account is
                    // padded or trimmed like the VAT accounts.
                    if (!es_intracomunitaria && es_con_retencion)
                    {
                        cmd.Parameters.Add("@Ejercicio", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                        cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = CodigoEmpresa;
                        cmd.Parameters.Add("@Asiento", System.Data.SqlDbType.Int).Value = contador_asiento_simulado;
                        cmd.Parameters.Add("@CargoAbono", System.Data.SqlDbType.VarChar).Value = (es_rectificativa) ? "H" : "D";
                        // POR
                        cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = AjustarDigitosCuenta(num_digitos_cuentas, factura.sage_data.IRPF_accounting);
                        cmd.Parameters.Add("@Contrapartida", System.Data.SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@FechaAsiento", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                        cmd.Parameters.Add("@DocumentoConta", System.Data.SqlDbType.VarChar).Value = "Alvilia";
                        cmd.Parameters.Add("@Comentario", System.Data.SqlDbType.VarChar).Value = facturaComentario;
                        cmd.Parameters.Add("@ImporteAsiento", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? factura.IRPF_amount * -1 : factura.IRPF_amount;
                        cmd.Parameters.Add("@NumeroPeriodo", System.Data.SqlDbType.SmallInt).Value = periodo;
                        cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_oem;
                        cmd.Parameters.Add("@TipoCarteraIME", System.Data.SqlDbType.SmallInt).Value = tipoAnalitica;
                        cmd.Parameters.Add("@TipoAnaliticaIME", System.Data.SqlDbType.SmallInt).Value = 1;
                        cmd.Parameters.Add("@StatusTraspasadoIME", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.Parameters.Add("@TipoImportacionIME", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.Parameters.Add("@MantenerAsiento", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }

                    // One VAT row per tax group, on the side opposite the customer, with the
                    // group's summed VAT amount on that group's VAT account.
                    if (!es_intracomunitaria)
                    {
                        foreach (InvoiceLine concepto in conceptos_resumidos)
                        {
                            cmd.Parameters.Add("@Ejercicio", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                            cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = CodigoEmpresa;
                            cmd.Parameters.Add("@Asiento", System.Data.SqlDbType.Int).Value = contador_asiento_simulado;
                            cmd.Parameters.Add("@CargoAbono", System.Data.SqlDbType.VarChar).Value = (es_rectificativa) ? "D" : "H";
                            cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = concepto.vat_account;
                            cmd.Parameters.Add("@Contrapartida", System.Data.SqlDbType.VarChar).Value = "";
                            cmd.Parameters.Add("@FechaAsiento", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                            cmd.Parameters.Add("@DocumentoConta", System.Data.SqlDbType.VarChar).Value = "Alvilia";
                            cmd.Parameters.Add("@Comentario", System.Data.SqlDbType.VarChar).Value = facturaComentario;
                            cmd.Parameters.Add("@ImporteAsiento", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.vat_amount * -1 : concepto.vat_amount;
                            cmd.Parameters.Add("@NumeroPeriodo", System.Data.SqlDbType.SmallInt).Value = periodo;
                            cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_oem;
                            cmd.Parameters.Add("@TipoCarteraIME", System.Data.SqlDbType.SmallInt).Value = tipoAnalitica;
                            cmd.Parameters.Add("@TipoAnaliticaIME", System.Data.SqlDbType.SmallInt).Value = 1;
                            cmd.Parameters.Add("@StatusTraspasadoIME", System.Data.SqlDbType.TinyInt).Value = 0;
                            cmd.Parameters.Add("@TipoImportacionIME", System.Data.SqlDbType.TinyInt).Value = 0;
                            cmd.Parameters.Add("@MantenerAsiento", System.Data.SqlDbType.TinyInt).Value = 0;

                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();

                            // Written only when the group's surcharge percentage, taken from its
                            // last line, is not zero.
                            if ( concepto.surcharge_percent != 0 )
                            {
                                cmd.Parameters.Add("@Ejercicio", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                                cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = CodigoEmpresa;
                                cmd.Parameters.Add("@Asiento", System.Data.SqlDbType.Int).Value = contador_asiento_simulado;
                                cmd.Parameters.Add("@CargoAbono", System.Data.SqlDbType.VarChar).Value = (es_rectificativa) ? "D" : "H";
                                cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = concepto.recargo_account;
                                cmd.Parameters.Add("@Contrapartida", System.Data.SqlDbType.VarChar).Value = "";
                                cmd.Parameters.Add("@FechaAsiento", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                                cmd.Parameters.Add("@DocumentoConta", System.Data.SqlDbType.VarChar).Value = "Alvilia";
                                cmd.Parameters.Add("@Comentario", System.Data.SqlDbType.VarChar).Value = facturaComentario;
                                cmd.Parameters.Add("@ImporteAsiento", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.surcharge_amount * -1 : concepto.surcharge_amount;
                                cmd.Parameters.Add("@NumeroPeriodo", System.Data.SqlDbType.SmallInt).Value = periodo;
                                cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_oem;
                                cmd.Parameters.Add("@TipoCarteraIME", System.Data.SqlDbType.SmallInt).Value = tipoAnalitica;
                                cmd.Parameters.Add("@TipoAnaliticaIME", System.Data.SqlDbType.SmallInt).Value = 1;
                                cmd.Parameters.Add("@StatusTraspasadoIME", System.Data.SqlDbType.TinyInt).Value = 0;
                                cmd.Parameters.Add("@TipoImportacionIME", System.Data.SqlDbType.TinyInt).Value = 0;
                                cmd.Parameters.Add("@MantenerAsiento", System.Data.SqlDbType.TinyInt).Value = 0;
                                cmd.ExecuteNonQuery();
                                cmd.Parameters.Clear();
                            }
                        }
                    }

                    // One row per expense on the expense's own accounting code, used without digit
                    // adjustment. The expense objects are modified in place by the description
                    // cut.
                    foreach (InvoiceExpense suplido in factura.expenses)
                    {
                        if(suplido.description.Length > 40)
                        {
                            suplido.description = suplido.description.Remove(40);
                        }
                        cmd.Parameters.Add("@Ejercicio", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                        cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = CodigoEmpresa;
                        cmd.Parameters.Add("@Asiento", System.Data.SqlDbType.Int).Value = contador_asiento_simulado;
                        cmd.Parameters.Add("@CargoAbono", System.Data.SqlDbType.VarChar).Value = (es_rectificativa) ? "D" : "H";
                        cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = suplido.sage_data.accounting_code;
                        cmd.Parameters.Add("@Contrapartida", System.Data.SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@FechaAsiento", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                        cmd.Parameters.Add("@DocumentoConta", System.Data.SqlDbType.VarChar).Value = "Alvilia";
                        cmd.Parameters.Add("@Comentario", System.Data.SqlDbType.VarChar).Value = facturaComentario;
                        cmd.Parameters.Add("@ImporteAsiento", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? suplido.amount * -1 : suplido.amount;
                        cmd.Parameters.Add("@NumeroPeriodo", System.Data.SqlDbType.SmallInt).Value = periodo;
                        cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_oem;
                        cmd.Parameters.Add("@TipoCarteraIME", System.Data.SqlDbType.SmallInt).Value = tipoAnalitica;
                        cmd.Parameters.Add("@TipoAnaliticaIME", System.Data.SqlDbType.SmallInt).Value = 1;
                        cmd.Parameters.Add("@StatusTraspasadoIME", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.Parameters.Add("@TipoImportacionIME", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.Parameters.Add("@MantenerAsiento", System.Data.SqlDbType.TinyInt).Value = 0;

                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();

                    }

                    // Base rows use the original invoice lines, not the tax summaries, so an
                    // invoice with three lines gets three base rows even if they share one tax
                    // code. Their accounting codes are used without digit adjustment.
                    foreach (InvoiceLine concepto in factura.lines)
                    {
                        string description = concepto.description;
                        if (description.Length > 40)
                        {
                            description = description.Remove(40);
                        }
                        cmd.Parameters.Add("@Ejercicio", System.Data.SqlDbType.SmallInt).Value = ejercicio;
                        cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = CodigoEmpresa;
                        cmd.Parameters.Add("@Asiento", System.Data.SqlDbType.Int).Value = contador_asiento_simulado;
                        cmd.Parameters.Add("@CargoAbono", System.Data.SqlDbType.VarChar).Value = (es_rectificativa) ? "D" : "H";
                        cmd.Parameters.Add("@CodigoCuenta", System.Data.SqlDbType.VarChar).Value = concepto.sage_data.accounting_code;
                        cmd.Parameters.Add("@Contrapartida", System.Data.SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@FechaAsiento", System.Data.SqlDbType.DateTime).Value = fecha_asiento;
                        cmd.Parameters.Add("@DocumentoConta", System.Data.SqlDbType.VarChar).Value = "Alvilia";
                        cmd.Parameters.Add("@Comentario", System.Data.SqlDbType.VarChar).Value = facturaComentario;
                        cmd.Parameters.Add("@ImporteAsiento", System.Data.SqlDbType.Decimal).Value = (es_rectificativa) ? concepto.tax_base * -1 : concepto.tax_base;
                        cmd.Parameters.Add("@NumeroPeriodo", System.Data.SqlDbType.SmallInt).Value = periodo;
                        cmd.Parameters.Add("@IdProcesoIME", System.Data.SqlDbType.UniqueIdentifier).Value = id_proceso_oem;
                        cmd.Parameters.Add("@TipoCarteraIME", System.Data.SqlDbType.SmallInt).Value = tipoAnalitica;
                        cmd.Parameters.Add("@TipoAnaliticaIME", System.Data.SqlDbType.SmallInt).Value = 1;
                        cmd.Parameters.Add("@StatusTraspasadoIME", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.Parameters.Add("@TipoImportacionIME", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.Parameters.Add("@MantenerAsiento", System.Data.SqlDbType.TinyInt).Value = 0;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Encrypts the applicationSettings section of the executable's own config file with the
        /// Windows DPAPI provider. The settings still read the same way afterwards because
        /// decryption happens transparently. A section that is already protected or is locked is
        /// left alone, so running "init" a second time changes nothing.
        /// </summary>
        private static void CifrarConfig()
        {
            // Get the current configuration file.
            Configuration config =
                ConfigurationManager.OpenExeConfiguration(
                ConfigurationUserLevel.None);

            ConfigurationSection section =
                config.GetSection("applicationSettings/ExportadorPlanContable.Properties.Settings");

            if (section != null)
            {
                if (!section.SectionInformation.IsProtected &&
                    !section.ElementInformation.IsLocked)
                {
                    section.SectionInformation.ProtectSection(
                        "DataProtectionConfigurationProvider");
                    // ForceSave makes Save write the section even though none of its values
                    // changed; only its protection did.
                    section.SectionInformation.ForceSave = true;
                    config.Save(ConfigurationSaveMode.Full);
                }
            }
        }
        /// <summary>
        /// Returns the customer of the company whose CifDni matches. It joins on both SiglaNacion
        /// and CifDni and keeps only customer rows with TipoPlanCuenta 2008. If several rows match,
        /// the last one read wins. If none match, the returned object keeps its initial values,
        /// which GuardaFacturaEnTmpIMEs checks for.
        /// </summary>
        private static ClientDetails GetClientDetails(string connectionString, short cod_empresa, string cif_cliente)
        {
            ClientDetails res = new ClientDetails();
            string selectSQL =
                        @"SELECT 
                                                cc_pgc.CodigoEmpresa,
                                            	cc_pgc.CodigoCuenta, 
                                            	c.ClienteProveedor, 
                                            	cc_pgc.CodigoClienteProveedor, 
                                            	cc_pgc.CifDni,
                                                c.SiglaNacion,
                                                cc_pgc.CodigoTransaccion 
                                            FROM ClientesContaPGC AS cc_pgc
										JOIN ClientesProveedores AS c ON c.SiglaNacion = cc_pgc.SiglaNacion AND c.CifDni = cc_pgc.CifDni
                                            WHERE 
                                            	cc_pgc.CodigoEmpresa = @CodigoEmpresa
                                            	AND cc_pgc.ClienteOproveedor = 'C'
                                            	AND cc_pgc.TipoPlanCuenta = 2008
                                            	AND cc_pgc.CifDni = @CifDni;";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(selectSQL, conn))
                    {
                        cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.VarChar).Value = cod_empresa;
                        cmd.Parameters.Add("@CifDni", System.Data.SqlDbType.VarChar).Value = cif_cliente;
                        cmd.Connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // GetString and GetByte throw on NULL columns, so a matching
                                // customer with any null selected field stops the import.
                                res.CodigoEmpresa = reader.GetInt16(0);
                                res.CodigoCuenta = reader.GetString(1);
                                res.ClienteProveedor = reader.GetString(2);
                                res.CodigoClienteProveedor = reader.GetString(3);
                                res.CifDni = reader.GetString(4);
                                res.SiglaNacion = reader.GetString(5);
                                res.CodigoTransaccion = reader.GetByte(6);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            
            return res;
        }

        /// <summary>
        /// Same join and filters as GetClientDetails but for every customer of the company and
        /// without CodigoTransaccion. GetCuentasYCodigosLibresParaClientes uses it to know which
        /// codes and accounts are taken.
        /// </summary>
        private static List<ClientDetails> GetAllClientsDetails(string connectionString, short cod_empresa)
        {
            List<ClientDetails> res = new List<ClientDetails>();
            string selectSQL =
                        @"SELECT 
                                                cc_pgc.CodigoEmpresa,
                                            	cc_pgc.CodigoCuenta, 
                                            	c.ClienteProveedor, 
                                            	cc_pgc.CodigoClienteProveedor, 
                                            	cc_pgc.CifDni,
                                                c.SiglaNacion 
                                            FROM ClientesContaPGC AS cc_pgc
										JOIN ClientesProveedores AS c ON c.SiglaNacion = cc_pgc.SiglaNacion AND c.CifDni = cc_pgc.CifDni
                                            WHERE 
                                            	cc_pgc.CodigoEmpresa = @CodigoEmpresa
                                            	AND cc_pgc.ClienteOproveedor = 'C'
                                            	AND cc_pgc.TipoPlanCuenta = 2008;";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(selectSQL, conn))
                    {
                        cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.VarChar).Value = cod_empresa;
                        cmd.Connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ClientDetails cli_details = new ClientDetails();
                                cli_details.CodigoEmpresa = reader.GetInt16(0);
                                cli_details.CodigoCuenta = reader.GetString(1);
                                cli_details.ClienteProveedor = reader.GetString(2);
                                cli_details.CodigoClienteProveedor = reader.GetString(3);
                                cli_details.CifDni = reader.GetString(4);
                                cli_details.SiglaNacion = reader.GetString(5);
                                res.Add(cli_details);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return res;
        }

        /// <summary>
        /// Reads the output-VAT and surcharge accounts for one VAT code in one territory. The last
        /// matching row wins. When no row matches, the returned object keeps its initial values,
        /// which are then passed to AjustarDigitosCuenta.
        /// </summary>
        private static VatDetail GetVatDetails(string connectionString, short codigo_iva, short codigo_territorio)
        {
            VatDetail res = new VatDetail();
            string selectSQL = "SELECT CuentaIvaRepercutido, CuentaRecargo FROM TiposIva WHERE CodigoIva = @CodigoIva and CodigoTerritorio = @CodigoTerritorio;";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(selectSQL, conn))
                    {
                        cmd.Parameters.Add("@CodigoIva", System.Data.SqlDbType.SmallInt).Value = codigo_iva;
                        cmd.Parameters.Add("@CodigoTerritorio", System.Data.SqlDbType.SmallInt).Value = codigo_territorio;
                        cmd.Connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                res.CuentaIvaRepercutido = reader.GetString(0);
                                res.CuentaRecargo = reader.GetString(1);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return res;
        }

        /// <summary>
        /// Finds the retention code whose percentage equals per_retencion exactly, keeping the last
        /// match. It returns 0 when none matches.
        /// </summary>
        private static short GetIrpfDetails(string connectionString, Decimal per_retencion)
        {
            short cod_ret = 0;
            string selectSQL = "SELECT CodigoRetencion FROM TiposRetencion WHERE [%Retencion] = @PerRetencion;";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(selectSQL, conn))
                    {
                        cmd.Parameters.Add("@PerRetencion", System.Data.SqlDbType.Decimal).Value = per_retencion;
                        cmd.Connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                cod_ret = reader.GetInt16(0);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return cod_ret;
        }

        /// <summary>
        /// Parses the company code as Int16 and reads that company only if FechaBaja is null. A
        /// non-numeric code throws FormatException and a value out of short range throws
        /// OverflowException. When no row matches, the returned object keeps its initial values.
        /// </summary>
        private static CompanyDetails GetCompanyDetails(string connectionString, string cod_empresa)
        {
            CompanyDetails res = new CompanyDetails();

            short codigo_empresa = Int16.Parse(cod_empresa, CultureInfo.InvariantCulture.NumberFormat);
            string selectSQL = "SELECT CodigoEmpresa, CodigoTerritorio FROM Empresas WHERE FechaBaja IS NULL AND CodigoEmpresa = @CodigoEmpresa;";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(selectSQL, conn))
                    {
                        cmd.Parameters.Add("@CodigoEmpresa", System.Data.SqlDbType.SmallInt).Value = codigo_empresa;
                        cmd.Connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                res.CodigoEmpresa = reader.GetInt16(0);
                                res.CodigoTerritorio = reader.GetInt16(1);
                            }


                        }

                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return res;
        }

        /// <summary>
        /// Finds the monthly period, numbered 1 to 12, whose start date falls in the month ending
        /// at fecha_operacion, that is, after one month before the date and on or before it. For
        /// example, a date on the 15th matches a period that starts on the 1st of the same month.
        /// Both fields stay -1 when no period matches, and the last row read wins when several do.
        /// </summary>
        private static Periodo GetPeriodoByFecha(string connectionString, short cod_empresa, DateTime fecha_operacion)
        {
            Periodo res = new Periodo();

            res.ejercicio = -1;
            res.numeroPeriodo = -1;
            string selectSQL = @"SELECT numeroperiodo, ejercicio FROM Periodos 
                                    WHERE codigoempresa = @p1 
                                    AND numeroperiodo BETWEEN 1 AND 12
                                    AND fechainicio > DATEADD(MONTH, -1, @p2) AND fechainicio <= @p3";

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(selectSQL, conn))
                    {
                        cmd.Parameters.Add("@p1", System.Data.SqlDbType.SmallInt).Value = cod_empresa;
                        cmd.Parameters.Add("@p2", System.Data.SqlDbType.DateTime).Value = fecha_operacion;
                        cmd.Parameters.Add("@p3", System.Data.SqlDbType.DateTime).Value = fecha_operacion;
                        cmd.Connection.Open();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                res.numeroPeriodo = reader.GetInt16(0);
                                res.ejercicio = reader.GetInt16(1);
                            }


                        }

                    }
                }
                catch (Exception) {
                    throw;
                }
            }
            return res;
        }
    }

}
