// Sustituto de SQL Server para ejecutar y probar el programa en Linux: no es SQL Server.
// Escucha en 127.0.0.1 la parte de TDS 7.4 que usa System.Data.SqlClient y pasa las
// sentencias a un fichero SQLite con las tablas de Sage que el programa lee y escribe.
// Uso: SqlServer <puerto> <fichero.db> <usuario> <contraseña>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int puerto = int.Parse(args[0]);
            string fichero = args[1];
            string cadena = new SqliteConnectionStringBuilder { DataSource = fichero, Pooling = false }.ToString();

            if (!File.Exists(fichero))
            {
                using (var conexion = new SqliteConnection(cadena))
                {
                    conexion.Open();
                    using (var comando = conexion.CreateCommand())
                    {
                        comando.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sage.sql"));
                        comando.ExecuteNonQuery();
                    }
                }
            }

            var escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Console.WriteLine($"SQL Server (sustituto) escuchando en 127.0.0.1:{puerto}");
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                Task.Run(() =>
                {
                    using (cliente)
                    {
                        try
                        {
                            new Sesion(cliente.GetStream(), cadena, args[2], args[3]).Atiende();
                        }
                        catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                        {
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(ex);
                        }
                    }
                });
            }
        }
    }
}
