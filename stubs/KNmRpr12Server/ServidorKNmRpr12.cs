// Stand-in for the application server behind IKNmRpr12WCF. It keeps a user, a company and the
// provider names per session and answers from what each call receives; it runs no SQL and has
// no database behind it.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using KNmRpr12BD.ServiceReference;

namespace KNmRpr12Server
{
    // Mono hands the caller a thrown FaultException's text only with IncludeExceptionDetailInFaults.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorKNmRpr12 : IKNmRpr12WCF
    {
        string usuario;
        object empresa;
        List<string> proveedores = new List<string>();

        static void Main(string[] args)
        {
            ServiceHost host = Abrir(args[0], args[1]);
            Console.WriteLine("Escuchando en net.tcp://" + args[0] + "/" + args[1] + " (Enter termina)");
            Console.ReadLine();
            host.Close();
        }

        /// <summary>
        /// Opens the host at net.tcp://{servidor}/{servicio}, the same values a caller gives Set_Appserver.
        /// </summary>
        public static ServiceHost Abrir(string servidor, string servicio)
        {
            ServiceHost host = new ServiceHost(typeof(ServidorKNmRpr12));
            host.AddServiceEndpoint(typeof(IKNmRpr12WCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://" + servidor + "/" + servicio);
            host.Open();
            return host;
        }

        // Every operation but ProgramLogin and BuscarFechaServidor needs a logged in session.
        void ValidarSesion()
        {
            if (usuario == null)
                throw new FaultException("Sesion sin usuario: llame primero a ProgramLogin");
        }

        void ValidarSesion(string ProviderName)
        {
            ValidarSesion();
            if (!proveedores.Contains(ProviderName))
                proveedores.Add(ProviderName);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Usuario no indicado";
                return 1;
            }
            usuario = (string)pDataIN[0];
            pDataOUT = new object[] { usuario, OperationContext.Current.SessionId };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ValidarSesion();
            empresa = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = new object[pDataIN.Length + 1];
            pDataIN.CopyTo(pDataOUT, 0);
            pDataOUT[pDataIN.Length] = empresa;
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ValidarSesion();
            pDataOUT = pDataIN;
            pStError = "";
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Texto SQL vacio";
                return 1;
            }
            return 0;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ValidarSesion();
            Console.WriteLine("ActualizarSalidas " + pStCodProg + " " + usuario);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ValidarSesion();
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
                pDataOUT[i] = pStTipUsua + "/" + pStCodUsua + "/" + pArrPrograma[i] + "?" + pStParams;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ValidarSesion(ProviderName);
            ErrorCount = 0;
            OwnerData = ProviderName + ":" + Delta;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            ValidarSesion(ProviderName);
            RecsOut = Params.Length;
            return ProviderName + ":" + CommandText + ":" + string.Join(",", Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ValidarSesion(ProviderName);
            return ProviderName + ":" + string.Join(",", Data);
        }

        public object AS_GetProviderNames()
        {
            ValidarSesion();
            return string.Join(",", proveedores);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            ValidarSesion(ProviderName);
            return ProviderName + ":" + OwnerData;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            ValidarSesion(ProviderName);
            return ProviderName + ":" + Row + ":" + RequestType + ":" + OwnerData;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            ValidarSesion(ProviderName);
            Params = ProviderName + ":" + CommandText;
        }
    }
}
