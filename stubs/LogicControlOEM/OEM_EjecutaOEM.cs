// Sustituto del componente LC OEM de Sage (servidor COM "LogicControlOEM.OEM_EjecutaOEM") para Linux.
// No importa nada: guarda la empresa, el servidor y la base de datos, y cada ejecución escribe
// una línea con la operación, el proceso y la empresa y devuelve 0.
using System;

namespace LogicControlOEM
{
    public class OEM_EjecutaOEM
    {
        private string empresa;
        private string servidor;
        private string baseDatos;

        public int InicializaOEM(string codigoEmpresa, string usuario, string clave, string proveedor, string servidor, string baseDatos)
        {
            empresa = codigoEmpresa;
            this.servidor = servidor;
            this.baseDatos = baseDatos;
            return 0;
        }

        public int EjecutaOEM(string clase, string operacion, string idProceso, string parametro1, string parametro2, string parametro3)
        {
            Console.WriteLine($"LC OEM (sustituto): {clase} {operacion} proceso {idProceso} empresa {empresa} ({servidor}/{baseDatos})");
            return 0;
        }
    }
}
