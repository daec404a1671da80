// Sustituto de la API del facturador de Alvilia para ejecutar y probar el programa: no es la API real.
// Sirve en 127.0.0.1 las rutas que llama el programa sobre un fichero JSON {"clients":[...],"invoices":[...]},
// que vuelve a escribir tras cada cambio. Uso: Invoicer <puerto> <clave_api> <fichero.json>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InvoicerStub
{
    static class Program
    {
        static JsonObject datos;
        static string fichero;

        static void Main(string[] args)
        {
            string clave = args[1];
            fichero = args[2];
            datos = JsonNode.Parse(File.ReadAllText(fichero)).AsObject();

            var escucha = new HttpListener();
            escucha.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            escucha.Start();
            Console.WriteLine($"API del facturador (sustituto) escuchando en http://127.0.0.1:{args[0]}/");
            while (true)
            {
                try
                {
                    HttpListenerContext contexto = escucha.GetContext();
                    HttpListenerResponse respuesta = contexto.Response;
                    string cuerpo;
                    using (var lector = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    {
                        cuerpo = lector.ReadToEnd();
                    }
                    string resultado = null;
                    if (contexto.Request.Headers["Authorization"] != "Bearer " + clave)
                    {
                        respuesta.StatusCode = 401;
                    }
                    else
                    {
                        respuesta.StatusCode = Atiende(contexto.Request.HttpMethod, contexto.Request.Url.AbsolutePath, cuerpo, out resultado);
                    }
                    byte[] salida = Encoding.UTF8.GetBytes(resultado ?? "");
                    respuesta.ContentType = "application/json";
                    respuesta.ContentLength64 = salida.Length;
                    respuesta.OutputStream.Write(salida);
                    respuesta.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is JsonException)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        static int Atiende(string metodo, string ruta, string cuerpo, out string resultado)
        {
            resultado = null;
            Match m = Regex.Match(ruta, @"/(clients|invoices)/(list|delete|update)/([^/]+)(?:/([^/]+))?$");
            if (!m.Success)
            {
                return 404;
            }
            JsonArray lista = datos[m.Groups[1].Value].AsArray();
            string operacion = metodo + " " + m.Groups[2].Value;
            string id = Uri.UnescapeDataString(m.Groups[3].Value);
            JsonNode elemento = lista.FirstOrDefault(e => (string)e["_id"] == id);
            switch (operacion)
            {
                case "POST list":
                    JsonObject filtros = cuerpo.Length == 0 ? null : JsonNode.Parse(cuerpo)?["filters"]?.AsObject();
                    int pagina = int.Parse(m.Groups[3].Value);
                    int tamano = int.Parse(m.Groups[4].Value);
                    var elegidos = lista.Where(e => filtros == null || filtros.All(f => e[f.Key]?.ToJsonString() == f.Value?.ToJsonString()))
                        .Skip((pagina - 1) * tamano).Take(tamano).Select(e => e.DeepClone());
                    resultado = new JsonObject { ["results"] = new JsonArray(elegidos.ToArray()) }.ToJsonString();
                    return 200;
                case "DELETE delete":
                    if (elemento == null)
                    {
                        return 404;
                    }
                    lista.Remove(elemento);
                    break;
                case "PUT update":
                    if (elemento == null)
                    {
                        return 404;
                    }
                    foreach (var campo in JsonNode.Parse(cuerpo)["invoice"].AsObject())
                    {
                        elemento[campo.Key] = campo.Value?.DeepClone();
                    }
                    break;
                default:
                    return 404;
            }
            File.WriteAllText(fichero, datos.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            resultado = "{}";
            return 200;
        }
    }
}
