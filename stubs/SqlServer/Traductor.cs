// Sustituto de SQL Server: traduce a SQLite lo que las sentencias del programa usan de T-SQL y SQLite no tiene.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    static class Traductor
    {
        const string FormatoFecha = "yyyy-MM-dd HH:mm:ss.fff";
        const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        // IF NOT EXISTS (SELECT ...) BEGIN INSERT INTO t (...) VALUES (...) END
        static readonly Regex SiNoExiste = new Regex(@"IF\s+NOT\s+EXISTS\s*\((?<sel>[^()]*)\)\s*BEGIN\s*(?<ins>INSERT\s+INTO\s+[^()]*\([^()]*\))\s*VALUES\s*\((?<val>[^()]*)\)\s*;?\s*END", Opciones);
        static readonly Regex Bloque = new Regex(@"^\s*BEGIN\b(?<cuerpo>.*)\bEND\s*;?\s*$", Opciones);
        static readonly Regex SumaMeses = new Regex(@"DATEADD\s*\(\s*MONTH\s*,", Opciones);

        public static string Traduce(string sql)
        {
            sql = SiNoExiste.Replace(sql, "${ins} SELECT ${val} WHERE NOT EXISTS (${sel});");
            sql = Bloque.Replace(sql, "${cuerpo}");
            return SumaMeses.Replace(sql, "DATEADD_MONTH(");
        }

        // Las fechas se guardan como texto ordenable.
        public static string Fecha(DateTime fecha)
        {
            return fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture);
        }

        public static DateTime LeeFecha(string fecha)
        {
            return DateTime.Parse(fecha, CultureInfo.InvariantCulture);
        }
    }
}
