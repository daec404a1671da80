// Sustituto de DPAPI de Windows para Linux: el proveedor "DataProtectionConfigurationProvider"
// que stubs/setup.sh registra en el machine.config de Mono en lugar del suyo, que no está implementado.
// Cifra el XML de la sección con ProtectedData (ámbito LocalMachine, que Mono implementa).
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DataProtection
{
    public class ProveedorDpapi : ProtectedConfigurationProvider
    {
        public override XmlNode Encrypt(XmlNode node)
        {
            byte[] cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(node.OuterXml), null, DataProtectionScope.LocalMachine);
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml("<EncryptedData><CipherData><CipherValue>" + Convert.ToBase64String(cifrado) + "</CipherValue></CipherData></EncryptedData>");
            return documento.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            byte[] cifrado = Convert.FromBase64String(encryptedNode.SelectSingleNode("//CipherValue").InnerText);
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(Encoding.UTF8.GetString(ProtectedData.Unprotect(cifrado, null, DataProtectionScope.LocalMachine)));
            return documento.DocumentElement;
        }
    }
}
