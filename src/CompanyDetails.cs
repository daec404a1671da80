/*
 * Serializable pair of short codes, written in this order; absent members deserialize as 0.
 */
using System.Runtime.Serialization;

namespace ExportadorPlanContable
{
    [DataContract]
    public class CompanyDetails
    {
        [DataMember(Order = 1)]
        public short CodigoEmpresa { get; set; }

        [DataMember(Order = 2)]
        public short CodigoTerritorio { get; set; }
    }
}
