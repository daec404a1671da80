/*
 * Late-bound wrapper around an external OEM component. The constructor resolves the component's
 * type, first by assembly-qualified .NET type name and otherwise by COM ProgID, and creates one
 * instance. configureLCOEM passes six connection values to InicializaOEM, ejecuta forwards any
 * arguments to EjecutaOEM, and close releases the COM reference.
 */
using System;

namespace ExportadorPlanContable
{
    class ConectorLCOEM
    {

        private Type lcOEM;
        private dynamic instancia;
        /// <summary>
        /// Positional argument array for InicializaOEM. Its slot order (company, user, password,
        /// provider, server, database) must match the component's parameter order, and it keeps the
        /// last values set.
        /// </summary>
        private Object[] lcOEM_config = { "", "", "", "", "", "" };

        public ConectorLCOEM()
        {
            lcOEM = Type.GetType("LogicControlOEM.OEM_EjecutaOEM, LogicControlOEM") ?? Type.GetTypeFromProgID("LogicControlOEM.OEM_EjecutaOEM");
            instancia = Activator.CreateInstance(lcOEM);

        }

        public Object configureLCOEM(String cod_empresa, String usuario, String password, String provider, String servidor, String database)
        {
            lcOEM_config[0] = cod_empresa;
            lcOEM_config[1] = usuario;
            lcOEM_config[2] = password;
            lcOEM_config[3] = provider;
            lcOEM_config[4] = servidor;
            lcOEM_config[5] = database;

            return lcOEM.InvokeMember("InicializaOEM", System.Reflection.BindingFlags.InvokeMethod, null, instancia, lcOEM_config);
        }

        public Object ejecuta(params Object[] accion)
        {
            return lcOEM.InvokeMember("EjecutaOEM", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, instancia, accion);
        }

        public void close()
        {
            if (instancia != null && System.Runtime.InteropServices.Marshal.IsComObject(instancia))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(instancia);
            }

        }

    }
}
