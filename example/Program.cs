/*
 * Connects a KNmRpr12 client to the application server and service named by the first two
 * arguments and logs in the user from the third. It then calls a few operations and prints each
 * result. The login result is printed but not checked, so the later calls run even when the login
 * fails. A COMException from any of those later calls is printed instead of ending the run.
 */
using System;
using System.Runtime.InteropServices;
using KNmRpr12BD;

namespace KNmRpr12Ejemplo
{
    /// <summary>
    /// Does a COM caller's part: args are the application server (host:port), the service's
    /// name and the user.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            KNmRpr12 cliente = new KNmRpr12();
            cliente.Set_Appserver(args[0], args[1]);
            object salida;
            string error;
            int resultado = cliente.ProgramLogin(new object[] { args[2] }, out salida, out error);
            Console.WriteLine("ProgramLogin: " + resultado + " [" + Texto(salida) + "] " + error);
            try
            {
                Console.WriteLine("BuscarFechaServidor: " + cliente.BuscarFechaServidor());
                int registros;
                object parametros = new object[] { "1" };
                object datos = null;
                // parametros is typed object rather than object[] so it can be passed by ref to
                // the object parameter; datos starts null.
                Console.WriteLine("AS_GetRecords: " + cliente.AS_GetRecords("qryEmpleados", -1, out registros, 0, "select * from empleados", ref parametros, ref datos));
                Console.WriteLine("EjecutarSQL: " + cliente.EjecutarSQL(new object[] { "update empleados set activo = 1" }, out salida, out error) + " " + error);
                Console.WriteLine("AS_GetProviderNames: " + cliente.AS_GetProviderNames());
            }
            catch (COMException e)
            {
                Console.WriteLine("COMException: " + e.Message);
            }
            cliente.Dispose();
        }

        /// <summary>
        /// An object[] such as { "ana", "s1" } prints as "ana, s1"; any other value goes through
        /// Convert.ToString, which gives an empty string for null.
        /// </summary>
        static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : string.Join(", ", arreglo);
        }
    }
}
