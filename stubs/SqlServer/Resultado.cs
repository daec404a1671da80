// Sustituto de SQL Server: escribe un resultado SQLite como COLMETADATA y ROW, con los tipos de SQL Server que declara el esquema.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    static class Resultado
    {
        class Columna
        {
            public byte Tipo;
            public byte Longitud;
            public byte Precision;
            public byte Escala;
        }

        public static int Escribe(Escritor r, SqliteDataReader lector)
        {
            // Every row is read into memory before anything is sent, so a large result is held
            // whole, unlike SQL Server, which streams rows.
            var filas = new List<object[]>();
            while (lector.Read())
            {
                object[] fila = new object[lector.FieldCount];
                lector.GetValues(fila);
                filas.Add(fila);
            }

            var columnas = new Columna[lector.FieldCount];
            r.Byte(0x81);
            r.UShort((ushort)columnas.Length);
            for (int i = 0; i < columnas.Length; i++)
            {
                object ejemplo = filas.Find(f => !(f[i] is DBNull))?[i];
                Columna c = columnas[i] = Tipo(lector.GetDataTypeName(i), ejemplo);
                // User type 0 and flags 0x0001 (nullable) are fixed for every column; SQL Server
                // reports each column's real nullability and other flags.
                r.Int(0);
                r.UShort(0x0001);
                r.Byte(c.Tipo);
                switch (c.Tipo)
                {
                    case 0xA7:
                    case 0xE7:
                        // Text columns always announce 8000 bytes and the same collation, not the
                        // declared length SQL Server would report.
                        r.UShort(8000);
                        r.Bytes(Sesion.Intercalacion);
                        break;
                    case 0x6A:
                        r.Byte(17);
                        r.Byte(c.Precision);
                        r.Byte(c.Escala);
                        break;
                    default:
                        r.Byte(c.Longitud);
                        break;
                }
                r.BVarchar(lector.GetName(i));
            }

            foreach (object[] fila in filas)
            {
                r.Byte(0xD1);
                for (int i = 0; i < columnas.Length; i++)
                {
                    Valor(r, columnas[i], fila[i]);
                }
            }
            return filas.Count;
        }

        // Microsoft.Data.Sqlite da el tipo declarado sin (precisión, escala): los decimal del esquema son todos decimal(28,10).
        // Las expresiones sin tipo declarado toman el tipo de su valor.
        static Columna Tipo(string declarado, object ejemplo)
        {
            switch (declarado.ToLowerInvariant())
            {
                case "tinyint":
                    return new Columna { Tipo = 0x26, Longitud = 1 };
                case "smallint":
                    return new Columna { Tipo = 0x26, Longitud = 2 };
                case "int":
                    return new Columna { Tipo = 0x26, Longitud = 4 };
                case "bigint":
                    return new Columna { Tipo = 0x26, Longitud = 8 };
                case "float":
                    return new Columna { Tipo = 0x6D, Longitud = 8 };
                case "decimal":
                case "numeric":
                    return new Columna { Tipo = 0x6A, Precision = 28, Escala = 10 };
                case "datetime":
                    return new Columna { Tipo = 0x6F, Longitud = 8 };
                case "uniqueidentifier":
                    return new Columna { Tipo = 0x24, Longitud = 16 };
                case "varchar":
                case "char":
                    return new Columna { Tipo = 0xA7 };
                case "nvarchar":
                case "nchar":
                    return new Columna { Tipo = 0xE7 };
                default:
                    return Tipo(ejemplo is long ? "bigint" : ejemplo is double ? "float" : ejemplo is string ? "nvarchar" : "int", null);
            }
        }

        static void Valor(Escritor r, Columna c, object valor)
        {
            bool nulo = valor is DBNull;
            switch (c.Tipo)
            {
                case 0xA7:
                case 0xE7:
                    if (nulo)
                    {
                        r.UShort(0xFFFF);
                        return;
                    }
                    byte[] texto = (c.Tipo == 0xA7 ? Sesion.Ansi : Encoding.Unicode).GetBytes(Convert.ToString(valor, CultureInfo.InvariantCulture));
                    r.UShort((ushort)texto.Length);
                    r.Bytes(texto);
                    return;
                case 0x6A:
                    if (nulo)
                    {
                        r.Byte(0);
                        return;
                    }
                    decimal numero = Math.Round(Convert.ToDecimal(valor, CultureInfo.InvariantCulture), c.Escala);
                    decimal mantisa = Math.Abs(numero);
                    for (int i = 0; i < c.Escala; i++)
                    {
                        mantisa *= 10;
                    }
                    int[] bits = decimal.GetBits(decimal.Truncate(mantisa));
                    r.Byte(17);
                    r.Byte((byte)(numero < 0 ? 0 : 1));
                    r.Int(bits[0]);
                    r.Int(bits[1]);
                    r.Int(bits[2]);
                    r.Int(0);
                    return;
            }
            if (nulo)
            {
                r.Byte(0);
                return;
            }
            r.Byte(c.Longitud);
            switch (c.Tipo)
            {
                case 0x26:
                    long entero = Convert.ToInt64(valor, CultureInfo.InvariantCulture);
                    r.Bytes(BitConverter.GetBytes(entero)[..c.Longitud]);
                    break;
                case 0x6D:
                    r.Bytes(BitConverter.GetBytes(Convert.ToDouble(valor, CultureInfo.InvariantCulture)));
                    break;
                case 0x6F:
                    DateTime fecha = Traductor.LeeFecha(Convert.ToString(valor, CultureInfo.InvariantCulture));
                    r.Int((fecha.Date - new DateTime(1900, 1, 1)).Days);
                    r.Int((int)Math.Round(fecha.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case 0x24:
                    r.Bytes(Guid.Parse(Convert.ToString(valor, CultureInfo.InvariantCulture)).ToByteArray());
                    break;
            }
        }
    }
}
