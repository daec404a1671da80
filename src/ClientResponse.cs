/*
 * Declares a serializable list of records: ClientResponse holds a results list, and each Client
 * carries 29 members, mostly text plus a few short and byte codes. No DataMember sets Name, so
 * each serialized name is the property name exactly as spelled, including _id and results, and
 * renaming a property changes the wire format. Order sets the sequence in which members are
 * written, and for the XML form of DataContractSerializer also the sequence expected when reading.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ExportadorPlanContable
{
    [DataContract]
    public class ClientResponse
    {
        /// <summary>
        /// Stays null, not empty, when the input has no results member, so code that iterates it
        /// must check first.
        /// </summary>
        [DataMember(Order = 1)]
        public List<Client> results { get; set; }
    }

    [DataContract]
    public class Client
    {
        [DataMember(Order = 1)]
        public string _id { get; set; }

        /// <summary>
        /// Numeric members reject input outside their type's range: a value over 32767 here fails
        /// deserialization, and an absent one stays 0.
        /// </summary>
        [DataMember(Order = 2)]
        public short CodigoEmpresa { get; set; }

        [DataMember(Order = 3)]
        public string CodigoCuenta { get; set; }

        [DataMember(Order = 4)]
        public string CodigoClienteProveedor { get; set; }

        [DataMember(Order = 5)]
        public string ClienteProveedor { get; set; }

        [DataMember(Order = 6)]
        public string CifDni { get; set; }

        [DataMember(Order = 7)]
        public string CIFeuropeo { get; set; }

        [DataMember(Order = 8)]
        public string CodigoSigla { get; set; }

        [DataMember(Order = 9)]
        public string ViaPublica { get; set; }

        [DataMember(Order = 10)]
        public string Numero1 { get; set; }

        [DataMember(Order = 11)]
        public string Numero2 { get; set; }

        [DataMember(Order = 12)]
        public string Escalera { get; set; }

        [DataMember(Order = 13)]
        public string Piso { get; set; }

        [DataMember(Order = 14)]
        public string Puerta { get; set; }

        [DataMember(Order = 15)]
        public string Letra { get; set; }

        [DataMember(Order = 16)]
        public string CodigoPostal { get; set; }

        [DataMember(Order = 17)]
        public string CodigoMunicipio { get; set; }

        [DataMember(Order = 18)]
        public string Municipio { get; set; }

        [DataMember(Order = 19)]
        public string ColaMunicipio { get; set; }

        [DataMember(Order = 20)]
        public string CodigoProvincia { get; set; }

        [DataMember(Order = 21)]
        public string Provincia { get; set; }

        [DataMember(Order = 22)]
        public short CodigoNacion { get; set; }

        [DataMember(Order = 23)]
        public string Nacion { get; set; }

        [DataMember(Order = 24)]
        public string Telefono { get; set; }

        [DataMember(Order = 25)]
        public string Email1 { get; set; }

        /// <summary>
        /// A byte, so only 0 to 255 deserialize; negative or larger codes fail.
        /// </summary>
        [DataMember(Order = 26)]
        public byte CodigoTransaccion { get; set; }

        [DataMember(Order = 27)]
        public short CodigoRetencion { get; set; }

        [DataMember(Order = 28)]
        public short TipoIva { get; set; }

        [DataMember(Order = 29)]
        public short CodigoTerritorio { get; set; }
    }
}
