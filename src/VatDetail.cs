/*
 * Serializable pair of text members, written in this order; absent ones deserialize as null.
 */
using System.Runtime.Serialization;

namespace ExportadorPlanContable
{
    [DataContract]
    public class VatDetail
    {
        [DataMember(Order = 1)]
        public string CuentaIvaRepercutido { get; set; }

        [DataMember(Order = 2)]
        public string CuentaRecargo { get; set; }
    }
}
