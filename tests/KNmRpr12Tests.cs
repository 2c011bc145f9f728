using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmRpr12BD;
using KNmRpr12Server;
using Xunit;

namespace KNmRpr12BD.Tests
{
    /// <summary>
    /// Drives KNmRpr12 as a COM caller does, against the stand-in server opened in this process.
    /// </summary>
    public class KNmRpr12Tests : IDisposable
    {
        const string Servicio = "KNmRpr12";
        readonly string servidor;
        ServiceHost host;
        readonly KNmRpr12 cliente = new KNmRpr12();

        public KNmRpr12Tests()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped right away
            // so the host can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            servidor = "localhost:" + ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The host and the client get the same host:port and service name, so the client's
            // address matches the host's endpoint.
            host = ServidorKNmRpr12.Abrir(servidor, Servicio);
            cliente.Set_Appserver(servidor, Servicio);
        }

        public void Dispose()
        {
            // Abort tears the host down at once instead of waiting for open client sessions to
            // close.
            host.Abort();
        }

        int Login(string usuario, out object salida, out string error)
        {
            return cliente.ProgramLogin(new object[] { usuario }, out salida, out error);
        }

        void Login()
        {
            object salida;
            string error;
            Assert.Equal(0, Login("ana", out salida, out error));
        }

        void ReiniciarServidor()
        {
            // The reopened host starts with no sessions, so the client's existing session and its
            // logged-in user are gone on the server side.
            host.Close();
            host = ServidorKNmRpr12.Abrir(servidor, Servicio);
        }

        [Fact]
        public void ProgramLogin_DevuelveUsuarioYSesion()
        {
            object salida;
            string error;
            Assert.Equal(0, Login("ana", out salida, out error));
            object[] datos = (object[])salida;
            Assert.Equal("ana", datos[0]);
            Assert.False(string.IsNullOrEmpty((string)datos[1]));

            Assert.Equal(1, Login("", out salida, out error));
            Assert.Equal("Usuario no indicado", error);
        }

        [Fact]
        public void Generic_DevuelveDatosYEmpresa()
        {
            Login();
            cliente.AsignaEmpresa(new object[] { "E01" });
            object salida;
            Assert.Equal(2, cliente.Generic(new object[] { "a", 5 }, out salida));
            Assert.Equal(new object[] { "a", 5, "E01" }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveRelojDelServidor()
        {
            // Client and server run in the same process, so the server clock is compared with the
            // local clock within one minute either way.
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_LlegaAlServidor()
        {
            Login();
            TextWriter consola = Console.Out;
            StringWriter escrito = new StringWriter();
            Console.SetOut(escrito);
            try
            {
                cliente.ActualizarSalidas("NM001");
            }
            finally
            {
                Console.SetOut(consola);
            }
            Assert.Contains("NM001 ana", escrito.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_UnTextoPorPrograma()
        {
            Login();
            object salida;
            cliente.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "p=1", "A", "U7", out salida);
            Assert.Equal(new object[] { "A/U7/NM001?p=1", "A/U7/NM002?p=1" }, salida);
        }

        [Fact]
        public void GenerarRMT_DevuelveResultadoDelServidor()
        {
            Login();
            Assert.Equal(3, cliente.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQL_DevuelveResultadoYError()
        {
            Login();
            object salida;
            string error;
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "select 1" }, out salida, out error));
            Assert.Equal(new object[] { "select 1" }, salida);

            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "" }, out salida, out error));
            Assert.Equal("Texto SQL vacio", error);
        }

        [Fact]
        public void AS_GetRecords_DevuelveRegistros()
        {
            Login();
            int registros;
            object parametros = new object[] { "a", "b" };
            object datos = null;
            // The result is ProviderName:CommandText:Params joined with commas, and registros is
            // the number of params (2).
            Assert.Equal("qry:select:a,b", cliente.AS_GetRecords("qry", -1, out registros, 0, "select", ref parametros, ref datos));
            Assert.Equal(2, registros);
        }

        [Fact]
        public void AS_ApplyUpdates_ResultadoNuloLlegaComoDBNull()
        {
            Login();
            int errores;
            object datos = null;
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("qry", "delta", 0, out errores, ref datos));
            Assert.Equal(0, errores);
            Assert.Equal("qry:delta", datos);
        }

        [Fact]
        public void AS_DataRequest_DevuelveRespuesta()
        {
            Login();
            Assert.Equal("qry:a,b", cliente.AS_DataRequest("qry", new object[] { "a", "b" }));
        }

        [Fact]
        public void AS_GetProviderNames_DevuelveProveedoresUsados()
        {
            Login();
            object datos = null;
            // Each AS_ call records its provider name once, in first-use order, so
            // GetProviderNames gives "qry1,qry2".
            cliente.AS_GetParams("qry1", ref datos);
            cliente.AS_GetParams("qry2", ref datos);
            Assert.Equal("qry1,qry2", cliente.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams_DevuelveRespuesta()
        {
            Login();
            object datos = "x";
            Assert.Equal("qry:x", cliente.AS_GetParams("qry", ref datos));
        }

        [Fact]
        public void AS_RowRequest_DevuelveRespuesta()
        {
            Login();
            object datos = "x";
            Assert.Equal("qry:fila:2:x", cliente.AS_RowRequest("qry", "fila", 2, ref datos));
        }

        [Fact]
        public void AS_Execute_DevuelveParams()
        {
            Login();
            object parametros = null;
            object datos = null;
            cliente.AS_Execute("qry", "delete", ref parametros, ref datos);
            Assert.Equal("qry:delete", parametros);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            cliente.Dispose();
            // After Dispose, calls are expected to fail with COMException rather than a WCF
            // exception.
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }

        [Fact]
        public void FallaDelServidor_LlegaComoCOMExceptionConSuTexto()
        {
            object salida;
            COMException e = Assert.Throws<COMException>(() => cliente.Generic(new object[] { "a" }, out salida));
            Assert.Equal("Sesion sin usuario: llame primero a ProgramLogin", e.Message);
        }

        [Fact]
        public void AS_GetRecords_NormalizaArgumentos()
        {
            Login();
            int registros;
            object parametros = DBNull.Value;
            object datos = null;
            // DBNull params reach the server as one empty item: the join gives "", so the result
            // is "qry::" with one record, and a null CommandText becomes an empty string.
            // Afterwards parametros is expected to read "".
            Assert.Equal("qry::", cliente.AS_GetRecords("qry", -1, out registros, 0, null, ref parametros, ref datos));
            Assert.Equal(1, registros);
            Assert.Equal("", parametros);

            parametros = 5;
            // A lone non-array value such as 5 is expected to be sent as a one-item array.
            Assert.Equal("qry:select:5", cliente.AS_GetRecords("qry", -1, out registros, 0, "select", ref parametros, ref datos));
            Assert.Equal(1, registros);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void DBNull_SeEnviaComoTextoVacio()
        {
            Login();
            // DBNull data is expected to arrive as { "" }, which gives "qry:". Generic then
            // returns 1, and output slot 0 holds "".
            Assert.Equal("qry:", cliente.AS_DataRequest("qry", DBNull.Value));
            object salida;
            Assert.Equal(1, cliente.Generic(DBNull.Value, out salida));
            Assert.Equal("", ((object[])salida)[0]);

            // Unlike the lone value in AS_GetRecords, a plain string given as AS_DataRequest data
            // is expected to throw InvalidCastException.
            Assert.Throws<InvalidCastException>(() => cliente.AS_DataRequest("qry", "a"));
        }

        [Fact]
        public void ConexionCaida_ReintentaConNuevoLogin()
        {
            Login();
            int registros;
            object parametros = new object[] { "a" };
            object datos = null;
            // The private channel field is read through reflection so the test can check that the
            // client closes it when it reconnects.
            IClientChannel anterior = (IClientChannel)typeof(KNmRpr12).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            ReiniciarServidor();
            // After a restart, AS_GetRecords is expected to succeed on a new channel with a new
            // login and to leave the old channel Closed.
            Assert.Equal("qry:select:a", cliente.AS_GetRecords("qry", -1, out registros, 0, "select", ref parametros, ref datos));
            Assert.Equal(CommunicationState.Closed, anterior.State);

            ReiniciarServidor();
            object salida;
            string error;
            // EjecutarSQL is expected to recover the same way after a second restart.
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "select 1" }, out salida, out error));

            ReiniciarServidor();
            COMException e = Assert.Throws<COMException>(() => cliente.Generic(new object[] { "a" }, out salida));
            // After a third restart, Generic is expected to fail with a COMException whose message
            // ends in the inactivity text, instead of retrying.
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", e.Message);
        }
    }
}
