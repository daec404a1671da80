/*
 * Defines the nested record shape for a task's processing log: a TareaLog holds a list of Proceso,
 * each Proceso a list of Mensaje, and each Mensaje one RegistroTabla. Unlike the export classes,
 * every class here carries the DataContract attribute and every member is marked IsRequired =
 * true.
 */
using Newtonsoft.Json;

namespace ExportadorPlanContable
{
    [System.Runtime.Serialization.DataContractAttribute()]
    public class TareaLog
    {
        [System.Runtime.Serialization.DataMember(IsRequired = true)]
        public string cod_tarea_checkit { get; set; }

        /// <summary>
        /// Nothing here creates the list, so it is null until assigned.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = true)]
        public System.Collections.Generic.List<Proceso> lista_procesos { get; set; }

        [System.Runtime.Serialization.DataContractAttribute()]
        public class Proceso
        {
            [System.Runtime.Serialization.DataMember(IsRequired = true)]
            public string id_proceso { get; set; }

            [System.Runtime.Serialization.DataMember(IsRequired = true)]
            public string cod_empresa { get; set; }

            [System.Runtime.Serialization.DataMember(IsRequired = true)]
            public System.Collections.Generic.List<Mensaje> lista_mensajes { get; set; }

            /// <summary>
            /// Code outside this file refers to it as TareaLog.Proceso.Mensaje because it is nested
            /// two levels deep.
            /// </summary>
            [System.Runtime.Serialization.DataContractAttribute()]
            public class Mensaje
            {
                [System.Runtime.Serialization.DataMember(IsRequired = true)]
                public string tipo_mensaje { get; set; }

                /// <summary>
                /// Kept as a string with no format enforced here.
                /// </summary>
                [System.Runtime.Serialization.DataMember(IsRequired = true)]
                public string fecha { get; set; }

                [System.Runtime.Serialization.DataMember(IsRequired = true)]
                public string descripcion { get; set; }

                /// <summary>
                /// Even though it is marked required, this is a plain reference that starts as null
                /// until assigned.
                /// </summary>
                [System.Runtime.Serialization.DataMember(IsRequired = true)]
                public RegistroTabla registro_asociado { get; set; }

                [System.Runtime.Serialization.DataContractAttribute()]
                public class RegistroTabla
                {
                    [System.Runtime.Serialization.DataMember(IsRequired = true)]
                    public string id_tabla { get; set; }

                    [System.Runtime.Serialization.DataMember(IsRequired = true)]
                    public string id_registro_ime { get; set; }

                    /// <summary>
                    /// Holds the record contents as one free-form string, with no structure checked
                    /// here.
                    /// </summary>
                    [System.Runtime.Serialization.DataMember(IsRequired = true)]
                    public string data { get; set; }
                }
            }
        }
    }

}
