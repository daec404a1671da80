/*
 * Serializable pair of short values; each must fit -32768..32767, absent ones stay 0.
 */
using System.Runtime.Serialization;

namespace ExportadorPlanContable
{
    [DataContract]
    public class Periodo
    {
        [DataMember(Order = 1)]
        public short ejercicio { get; set; }

        [DataMember(Order = 2)]
        public short numeroPeriodo { get; set; }
    }
}
