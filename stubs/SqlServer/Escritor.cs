// Sustituto de SQL Server: escribe los tokens TDS de una respuesta.
using System.IO;
using System.Text;

namespace SqlServerStub
{
    class Escritor
    {
        readonly MemoryStream datos = new MemoryStream();
        readonly BinaryWriter w;

        public Escritor()
        {
            w = new BinaryWriter(datos);
        }

        public byte[] Datos()
        {
            w.Flush();
            return datos.ToArray();
        }

        public void Byte(byte b) => w.Write(b);

        public void Bytes(byte[] b) => w.Write(b);

        public void UShort(ushort v) => w.Write(v);

        public void Int(int v) => w.Write(v);

        public void BVarchar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarchar(string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void EnvChangeTexto(byte tipo, string nuevo, string anterior)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + (nuevo.Length + anterior.Length) * 2));
            w.Write(tipo);
            BVarchar(nuevo);
            BVarchar(anterior);
        }

        public void EnvChangeBinario(byte tipo, byte[] nuevo, byte[] anterior)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + nuevo.Length + anterior.Length));
            w.Write(tipo);
            w.Write((byte)nuevo.Length);
            w.Write(nuevo);
            w.Write((byte)anterior.Length);
            w.Write(anterior);
        }

        public void Done(byte token, ushort estado, ushort orden, long filas)
        {
            w.Write(token);
            w.Write(estado);
            w.Write(orden);
            w.Write(filas);
        }

        public void Error(int numero, byte clase, string mensaje)
        {
            // The ERROR token always names the server SQLSTUB, with an empty procedure name and
            // line number 1, whereas SQL Server sends its own server name.
            string servidor = "SQLSTUB";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + mensaje.Length * 2 + 1 + servidor.Length * 2 + 1 + 4));
            w.Write(numero);
            w.Write((byte)1);
            w.Write(clase);
            UsVarchar(mensaje);
            BVarchar(servidor);
            BVarchar("");
            w.Write(1);
        }
    }
}
