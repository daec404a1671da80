/*
 * Data contract for one account record. DataContractSerializer writes its fields in the explicit
 * Order 1 to 7, so reordering or renumbering the attributes changes the serialized element
 * sequence.
 */
using System.Runtime.Serialization;

namespace ExportadorPlanContable
{
    [DataContract]
    public class ClientDetails
    {
        [DataMember(Order = 1)]
        public short CodigoEmpresa { get; set; }

        [DataMember(Order = 2)]
        public string CodigoCuenta { get; set; }

        [DataMember(Order = 3)]
        public string ClienteProveedor { get; set; }

        [DataMember(Order = 4)]
        public string CodigoClienteProveedor { get; set; }

        [DataMember(Order = 5)]
        public string CifDni { get; set; }

        [DataMember(Order = 6)]
        public string SiglaNacion { get; set; }

        [DataMember(Order = 7)]
        public byte CodigoTransaccion { get; set; }

    }
}
