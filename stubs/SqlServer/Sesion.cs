// Sustituto de SQL Server: una conexión TDS, PRELOGIN, LOGIN7, lotes SQL, RPC sp_executesql
// y peticiones del gestor de transacciones, ejecutados sobre SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    class Sesion
    {
        const byte LoteSql = 0x01, Rpc = 0x03, Tabular = 0x04, Atencion = 0x06, GestorTransacciones = 0x0E, Login7 = 0x10, Prelogin = 0x12;
        const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        const ushort DoneMas = 0x01, DoneError = 0x02, DoneCuenta = 0x10, DoneAtencion = 0x20;
        // SQL_Latin1_General_CP1_CI_AS: los varchar van en la página de códigos 1252.
        internal static readonly byte[] Intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        internal static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        readonly Stream red;
        readonly string cadena, usuario, clave;
        SqliteConnection conexion;
        SqliteTransaction transaccion;
        long descriptorTransaccion;
        int tamanoPaquete = 4096;
        byte numeroPaquete;

        public Sesion(Stream red, string cadena, string usuario, string clave)
        {
            this.red = red;
            this.cadena = cadena;
            this.usuario = usuario;
            this.clave = clave;
        }

        public void Atiende()
        {
            try
            {
                while (true)
                {
                    byte[] datos = LeeMensaje(out byte tipo, out byte estado);
                    var r = new Escritor();
                    // Status bit 0x08 asks for a connection reset; here it only rolls back an open
                    // transaction, whereas SQL Server also clears the session's temporary objects
                    // and SET options.
                    if ((estado & 0x08) != 0 && transaccion != null)
                    {
                        transaccion.Rollback();
                        transaccion = null;
                    }
                    switch (tipo)
                    {
                        case Prelogin:
                            Preinicio(r);
                            break;
                        case Login7:
                            Inicio(r, datos);
                            break;
                        case LoteSql:
                            Ejecuta(r, Texto(datos, SaltaCabeceras(datos), datos.Length), new List<SqliteParameter>(), TokenDone);
                            break;
                        case Rpc:
                            Procedimiento(r, datos);
                            break;
                        case GestorTransacciones:
                            Transaccion(r, datos);
                            break;
                        case Atencion:
                            // Answered at once with DONE and the attention flag; nothing is still
                            // running to cancel, whereas SQL Server stops the running batch.
                            r.Done(TokenDone, DoneAtencion, 0, 0);
                            break;
                        default:
                            throw new NotSupportedException("Tipo de paquete TDS no soportado: " + tipo);
                    }
                    Envia(r.Datos());
                }
            }
            finally
            {
                transaccion?.Dispose();
                conexion?.Dispose();
            }
        }

        byte[] LeeMensaje(out byte tipo, out byte estado)
        {
            var mensaje = new MemoryStream();
            byte[] cabecera = new byte[8];
            estado = 0;
            do
            {
                red.ReadExactly(cabecera);
                tipo = cabecera[0];
                estado = mensaje.Length == 0 ? cabecera[1] : estado;
                byte[] cuerpo = new byte[((cabecera[2] << 8) | cabecera[3]) - 8];
                red.ReadExactly(cuerpo);
                mensaje.Write(cuerpo);
            }
            while ((cabecera[1] & 0x01) == 0);
            return mensaje.ToArray();
        }

        void Envia(byte[] datos)
        {
            int maximo = tamanoPaquete - 8;
            int enviado = 0;
            do
            {
                int trozo = Math.Min(maximo, datos.Length - enviado);
                int longitud = trozo + 8;
                // Header bytes 4 and 5 are the SPID, fixed at 0x0033 for every connection, whereas
                // SQL Server sends each session's own SPID.
                byte[] cabecera = { Tabular, (byte)(enviado + trozo == datos.Length ? 1 : 0), (byte)(longitud >> 8), (byte)longitud, 0, 0x33, ++numeroPaquete, 0 };
                red.Write(cabecera);
                red.Write(datos, enviado, trozo);
                enviado += trozo;
            }
            while (enviado < datos.Length);
            red.Flush();
        }

        static void Preinicio(Escritor r)
        {
            // VERSION, ENCRYPTION (NOT_SUP: sin TLS), INSTOPT y MARS; los datos empiezan tras 4 opciones y el terminador.
            byte[][] opciones = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            int desplazamiento = opciones.Length * 5 + 1;
            for (int i = 0; i < opciones.Length; i++)
            {
                r.Byte((byte)(i == 3 ? 4 : i));
                r.Byte((byte)(desplazamiento >> 8));
                r.Byte((byte)desplazamiento);
                r.Byte(0);
                r.Byte((byte)opciones[i].Length);
                desplazamiento += opciones[i].Length;
            }
            r.Byte(0xFF);
            foreach (byte[] opcion in opciones)
            {
                r.Bytes(opcion);
            }
        }

        void Inicio(Escritor r, byte[] datos)
        {
            string nombre = Campo(datos, 40);
            byte[] claveCruda = new byte[BitConverter.ToUInt16(datos, 46) * 2];
            Array.Copy(datos, BitConverter.ToUInt16(datos, 44), claveCruda, 0, claveCruda.Length);
            for (int i = 0; i < claveCruda.Length; i++)
            {
                byte b = (byte)(claveCruda[i] ^ 0xA5);
                claveCruda[i] = (byte)((b >> 4) | (b << 4));
            }
            if (nombre != usuario || Encoding.Unicode.GetString(claveCruda) != clave)
            {
                r.Error(18456, 14, $"Login failed for user '{nombre}'.");
                r.Done(TokenDone, DoneError, 0, 0);
                return;
            }
            int pedido = BitConverter.ToInt32(datos, 8);
            // The database named at login is only echoed in the ENVCHANGE below; every connection
            // uses the same SQLite file, whereas SQL Server switches database and rejects unknown
            // ones.
            string baseDatos = Campo(datos, 68);
            baseDatos = baseDatos.Length == 0 ? "master" : baseDatos;

            conexion = new SqliteConnection(cadena);
            conexion.Open();
            conexion.CreateFunction("DATEADD_MONTH", (long meses, string fecha) => Traductor.Fecha(Traductor.LeeFecha(fecha).AddMonths((int)meses)));

            r.EnvChangeTexto(1, baseDatos, "master");
            r.EnvChangeBinario(7, Intercalacion, new byte[0]);
            var ack = new Escritor();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarchar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            r.Byte(0xAD);
            r.UShort((ushort)ack.Datos().Length);
            r.Bytes(ack.Datos());
            int anterior = tamanoPaquete;
            tamanoPaquete = pedido == 0 ? tamanoPaquete : pedido;
            r.EnvChangeTexto(4, tamanoPaquete.ToString(CultureInfo.InvariantCulture), anterior.ToString(CultureInfo.InvariantCulture));
            r.Done(TokenDone, 0, 0, 0);
        }

        static string Campo(byte[] datos, int posicion)
        {
            return Encoding.Unicode.GetString(datos, BitConverter.ToUInt16(datos, posicion), BitConverter.ToUInt16(datos, posicion + 2) * 2);
        }

        static int SaltaCabeceras(byte[] datos)
        {
            return BitConverter.ToInt32(datos, 0);
        }

        static string Texto(byte[] datos, int desde, int hasta)
        {
            return Encoding.Unicode.GetString(datos, desde, hasta - desde);
        }

        void Procedimiento(Escritor r, byte[] datos)
        {
            var lector = new Lector(datos, SaltaCabeceras(datos));
            ushort longitudNombre = lector.UShort();
            // Only sp_executesql runs, by name or as procedure ID 10; any other gets error 2812,
            // while SQL Server runs its other system and user procedures.
            string procedimiento = longitudNombre == 0xFFFF ? (lector.UShort() == 10 ? "sp_executesql" : "?") : lector.Unicode(longitudNombre);
            lector.UShort();
            if (!procedimiento.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                r.Error(2812, 16, $"Could not find stored procedure '{procedimiento}'.");
                r.Done(TokenDoneProc, DoneError, 0, 0);
                return;
            }
            string sql = null;
            var parametros = new List<SqliteParameter>();
            for (int i = 0; !lector.Fin; i++)
            {
                string nombre = lector.Unicode(lector.Byte());
                // Parameter status flags are skipped, so output parameters never get values back,
                // unlike SQL Server, which returns them after execution.
                lector.Byte();
                object valor = lector.Valor();
                // The first parameter is the statement; the second, the declaration list, is
                // dropped, so values keep their wire types instead of the declared ones SQL Server
                // applies.
                if (i == 0)
                {
                    sql = (string)valor;
                }
                else if (i > 1)
                {
                    parametros.Add(new SqliteParameter(nombre, valor));
                }
            }
            Ejecuta(r, sql, parametros, TokenDoneInProc);
            r.Byte(0x79);
            r.Int(0);
            r.Done(TokenDoneProc, 0, 0xE0, 0);
        }

        void Ejecuta(Escritor r, string sql, List<SqliteParameter> parametros, byte token)
        {
            try
            {
                using (var comando = conexion.CreateCommand())
                {
                    comando.Transaction = transaccion;
                    comando.CommandText = Traductor.Traduce(sql);
                    comando.Parameters.AddRange(parametros);
                    using (var lector = comando.ExecuteReader())
                    {
                        do
                        {
                            if (lector.FieldCount > 0)
                            {
                                int filas = Resultado.Escribe(r, lector);
                                r.Done(token, DoneMas | DoneCuenta, 0xC1, filas);
                            }
                        }
                        while (lector.NextResult());
                        r.Done(token, DoneCuenta, 0xC3, Math.Max(lector.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception ex) when (ex is SqliteException || ex is FormatException || ex is InvalidOperationException)
            {
                // Every caught failure becomes error 50000, class 16, with SQLite's message, not
                // the specific number SQL Server gives; other exceptions end the connection.
                r.Error(50000, 16, ex.Message);
                r.Done(token, DoneError, 0, 0);
            }
        }

        void Transaccion(Escritor r, byte[] datos)
        {
            var lector = new Lector(datos, SaltaCabeceras(datos));
            byte[] descriptor = BitConverter.GetBytes(descriptorTransaccion);
            switch (lector.UShort())
            {
                // The isolation level and name after the request type are not read, so every
                // transaction uses SQLite's default behaviour, unlike SQL Server.
                case 5:
                    transaccion = conexion.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++descriptorTransaccion);
                    r.EnvChangeBinario(8, descriptor, new byte[0]);
                    break;
                case 7:
                    transaccion.Commit();
                    transaccion = null;
                    r.EnvChangeBinario(9, new byte[0], descriptor);
                    break;
                case 8:
                    transaccion?.Rollback();
                    transaccion = null;
                    r.EnvChangeBinario(10, new byte[0], descriptor);
                    break;
                // Only begin, commit and rollback are handled; requests such as save points get an
                // error, whereas SQL Server carries them out.
                default:
                    r.Error(50000, 16, "Petición de transacción no soportada.");
                    r.Done(TokenDone, DoneError, 0, 0);
                    return;
            }
            r.Done(TokenDone, 0, 0, 0);
        }

        // Lee los valores de los parámetros RPC con los tipos que envía SqlClient.
        class Lector
        {
            readonly byte[] datos;
            int posicion;

            public Lector(byte[] datos, int posicion)
            {
                this.datos = datos;
                this.posicion = posicion;
            }

            public bool Fin => posicion >= datos.Length;

            public byte Byte() => datos[posicion++];

            public ushort UShort()
            {
                posicion += 2;
                return BitConverter.ToUInt16(datos, posicion - 2);
            }

            public int Int()
            {
                posicion += 4;
                return BitConverter.ToInt32(datos, posicion - 4);
            }

            public byte[] Bytes(int cuantos)
            {
                byte[] res = new byte[cuantos];
                Array.Copy(datos, posicion, res, 0, cuantos);
                posicion += cuantos;
                return res;
            }

            public string Unicode(int caracteres) => Encoding.Unicode.GetString(Bytes(caracteres * 2));

            public object Valor()
            {
                byte tipo = Byte();
                switch (tipo)
                {
                    case 0x26:
                    case 0x68:
                    {
                        Byte();
                        int n = Byte();
                        byte[] b = Bytes(n);
                        switch (n)
                        {
                            case 0:
                                return DBNull.Value;
                            case 1:
                                return (long)b[0];
                            case 2:
                                return (long)BitConverter.ToInt16(b, 0);
                            case 4:
                                return (long)BitConverter.ToInt32(b, 0);
                            default:
                                return BitConverter.ToInt64(b, 0);
                        }
                    }
                    case 0x6D:
                    {
                        Byte();
                        int n = Byte();
                        return n == 0 ? DBNull.Value : n == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                    }
                    case 0x6A:
                    case 0x6C:
                    {
                        Byte();
                        Byte();
                        byte escala = Byte();
                        int n = Byte();
                        if (n == 0)
                        {
                            return DBNull.Value;
                        }
                        bool positivo = Byte() == 1;
                        byte[] m = new byte[16];
                        Array.Copy(Bytes(n - 1), m, n - 1);
                        decimal valor = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positivo, escala);
                        // Decimal parameters reach SQLite as double, so digits beyond double
                        // precision are lost, whereas SQL Server keeps the exact decimal.
                        return (double)valor;
                    }
                    case 0x6F:
                    {
                        Byte();
                        int n = Byte();
                        if (n == 0)
                        {
                            return DBNull.Value;
                        }
                        DateTime fecha = n == 8
                            ? new DateTime(1900, 1, 1).AddDays(Int()).AddMilliseconds((uint)Int() / 0.3)
                            : new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort());
                        return Traductor.Fecha(fecha);
                    }
                    case 0x24:
                    {
                        Byte();
                        int n = Byte();
                        return n == 0 ? DBNull.Value : new Guid(Bytes(16)).ToString("D").ToUpperInvariant();
                    }
                    case 0xA7:
                    case 0xAF:
                    case 0xE7:
                    case 0xEF:
                    {
                        ushort maximo = UShort();
                        Bytes(5);
                        Encoding codificacion = tipo >= 0xE7 ? Encoding.Unicode : Ansi;
                        if (maximo == 0xFFFF)
                        {
                            return Plp(codificacion);
                        }
                        ushort n = UShort();
                        return n == 0xFFFF ? DBNull.Value : codificacion.GetString(Bytes(n));
                    }
                    case 0x23:
                    case 0x63:
                    {
                        Int();
                        Bytes(5);
                        int n = Int();
                        return n == -1 ? DBNull.Value : (tipo == 0x63 ? Encoding.Unicode : Ansi).GetString(Bytes(n));
                    }
                    default:
                        throw new NotSupportedException("Tipo de parámetro TDS no soportado: 0x" + tipo.ToString("X2"));
                }
            }

            object Plp(Encoding codificacion)
            {
                posicion += 8;
                if (BitConverter.ToUInt64(datos, posicion - 8) == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                var texto = new MemoryStream();
                for (int trozo = Int(); trozo != 0; trozo = Int())
                {
                    texto.Write(Bytes(trozo));
                }
                return codificacion.GetString(texto.ToArray());
            }
        }
    }
}
