/*
 * Defines the object shapes for an accounting export, with no logic apart from one text-length
 * limit. Tarea is the root: it holds a list of Movimiento and a list of Factura. Each Movimiento
 * carries an optional CancelaEfecto plus one Debe and one Haber object. Each Factura carries a
 * list of LineaIva and one LineaRetencion. Amounts, dates and codes are all kept as strings and
 * are never parsed or checked here. Only Tarea and QueryExportTask carry the DataContract
 * attribute; the other classes mark their members with DataMember alone.
 */
using System;
using Newtonsoft.Json;

namespace ExportadorPlanContable
{
    /// <summary>
    /// Pairs an identifier with a query text, and both members are marked as required. The class
    /// has no access modifier, so it is internal and visible only inside its own assembly.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    class QueryExportTask
    {
        [System.Runtime.Serialization.DataMember(IsRequired = true)]
        public string id { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = true)]
        public string query { get; set; }
    }

    /// <summary>
    /// Root of the export payload; every member is optional.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Tarea
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_tarea_checkit { get; set; }

        /// <summary>
        /// The list is never created here, so it stays null until a caller or deserializer assigns
        /// it, and readers must check for null before iterating.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public System.Collections.Generic.List<Movimiento> movimientos { get; set; }

        /// <summary>
        /// Has the same null rule as movimientos, and nothing links an invoice to the movements in
        /// this list.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public System.Collections.Generic.List<Factura> facturas { get; set; }
    }

    /// <summary>
    /// One accounting entry. Its company, identifier, date and amount are plain strings, so any
    /// format rules live with whoever fills them.
    /// </summary>
    public class Movimiento
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_empresa { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string movimiento_id { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string fecha_asiento { get; set; }

        /// <summary>
        /// The DataMember attribute sits on the backing field, not on the property. Any serializer
        /// that writes this field directly skips the 40-character cut made in the setter below. The
        /// field starts as String.Empty rather than null.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        private string _comentario = String.Empty;
        public string comentario
        {
            get
            {
                return _comentario;
            }
            set
            {
                // Keeps only the first 40 characters, so a 55-character comment is stored as its
                // first 40 and the last 15 are dropped. A null value passes the check and is
                // stored as null, replacing the empty-string default.
                if (value != null && value.Length > 40)
                {
                    value = value.Remove(40);
                }
                _comentario = value;
            }
        }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string importe { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_canal { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_delegacion { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_proyecto { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_departamento { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_seccion { get; set; }

        /// <summary>
        /// Stays null unless set, so a movement without this object simply has no cancellation
        /// data.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public CancelaEfecto cancela_efecto { get; set; }

        /// <summary>
        /// Debe and Haber have the same two fields, but they are separate types, so one cannot be
        /// assigned where the other is expected.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public Debe debe { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public Haber haber { get; set; }
    }

    /// <summary>
    /// The two flags are plain bools, so they read false whenever they are never set.
    /// </summary>
    public class CancelaEfecto
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public bool es_cancela { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string id_efecto { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string tipo { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public bool es_parcial { get; set; }
    }

    public class Debe
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_cuenta { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string contrapartida { get; set; }
    }

    public class Haber
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_cuenta { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string contrapartida { get; set; }
    }

    /// <summary>
    /// One invoice with its own account, counterpart, tax lines and withholding. Nothing here
    /// checks that importe_factura, the tax lines and total_factura add up.
    /// </summary>
    public class Factura
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string id_factura { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_empresa { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string fecha_factura { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string importe_factura { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string total_factura { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string fecha_vencimiento { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string num_factura { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string comentario { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string tipo_factura { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_cuenta { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string contrapartida { get; set; }

        /// <summary>
        /// May be null or empty; each entry holds the base, rates, quotas and account for one tax
        /// line.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public System.Collections.Generic.List<LineaIva> lineas_iva { get; set; }

        /// <summary>
        /// A single object rather than a list, so an invoice can carry at most one withholding.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public LineaRetencion retencion { get; set; }
    }

    public class LineaIva
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string base_iva { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string c_base_correctora { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string c_iva { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cuota_iva { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string c_recargo_equivalencia { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string recargo_equivalencia { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_cuenta_iva { get; set; }
    }

    public class LineaRetencion
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_retencion { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string base_retencion { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string c_retencion { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string importe_retencion { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string cod_cuenta_retencion { get; set; }
    }

}
