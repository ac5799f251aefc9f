/*
 * Runs the COM client KGnPatag against the stub Server started in the same process on a free
 * loopback port, and checks both the values the client returns and the call lines the server
 * writes to its log. Each test makes its own Server, disposed by using, and connects one or more
 * clients to it through Connect. Tests that need lost sessions give the server an idle limit of
 * one second and sleep past it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServer;
using Xunit;

namespace KGnPatagBD.Tests
{
    public class KGnPatagTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test's log starts empty and holds only
        /// its own server's lines.
        /// </summary>
        readonly StringWriter log = new StringWriter();

        /// <summary>
        /// The login result is discarded, so a refused login such as ("ana", "") still gives a
        /// client, which the lost-session test relies on.
        /// </summary>
        KGnPatag Connect(Server server, params object[] login)
        {
            var patag = new KGnPatag();
            patag.Set_Appserver("127.0.0.1", server.Port.ToString());
            if (login.Length > 0)
                patag.ProgramLogin(login, out _, out _);
            return patag;
        }

        [Fact]
        public void ProgramLoginWithNothingListeningReturnsZeroAndTheConnectionError()
        {
            // Taking a free port and then stopping the listener leaves a port with nothing
            // listening, so the connection has to fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var patag = new KGnPatag();
            patag.Set_Appserver("127.0.0.1", port.ToString());

            Assert.Equal(0, patag.ProgramLogin(new object[] { "ana", "clave" }, out _, out string error));
            Assert.Contains(port.ToString(), error);
        }

        [Fact]
        public void ProgramLoginGivesTheServersLoginDataOrItsError()
        {
            using var server = new Server(0, 600, log);
            var patag = Connect(server);

            Assert.Equal(1, patag.ProgramLogin(new object[] { "ana", "" }, out _, out string error));
            Assert.Equal("Usuario y clave son obligatorios", error);
            Assert.Equal(0, patag.ProgramLogin(new object[] { "ana", "clave" }, out object data, out error));
            // The login count is 1 because the refused login above returns before the server
            // increments Logins.
            Assert.Equal(new object[] { "ana", 1 }, data);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServersTime()
        {
            using var server = new Server(0, 600, log);

            // A one-minute window on each side lets the test pass however long the call takes.
            Assert.InRange(Connect(server, "ana", "clave").BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void GenericSendsTheArrayAndDBNullAsOneEmptyText()
        {
            using var server = new Server(0, 600, log);
            var patag = Connect(server, "ana", "clave");

            Assert.Equal(2, patag.Generic(new object[] { "a", "b" }, out object data));
            Assert.Equal(new object[] { "a", "b" }, data);
            // The server echoes pDataIN, so the one-element array {""} shows what the client sent
            // for DBNull.
            Assert.Equal(1, patag.Generic(DBNull.Value, out data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void ActualizarSalidasAndAsignaEmpresaReachTheServer()
        {
            using var server = new Server(0, 600, log);
            var patag = Connect(server, "ana", "clave");

            patag.ActualizarSalidas("P01");
            patag.AsignaEmpresa(new object[] { "01" });
            patag.BuscarFechaServidor();

            // The company is still empty before AsignaEmpresa, so the session prints as [ana/],
            // and as [ana/01] after it.
            Assert.Contains("[ana/] ActualizarSalidas(pStCodProg=\"P01\")", log.ToString());
            Assert.Contains("[ana/01] BuscarFechaServidor()", log.ToString());
        }

        [Fact]
        public void ProgramPathsRmtAndSqlGiveTheServersAnswers()
        {
            using var server = new Server(0, 600, log);
            var patag = Connect(server, "ana", "clave");

            patag.BuscarPathProgramaArreglo(new object[] { "P01", "P02" }, "", "A", "ana", out object paths);
            Assert.Equal(new object[] { "P01", "P02" }, paths);
            Assert.Equal(3, patag.GenerarRMT(new object[] { "a", "b", "c" }));
            Assert.Equal(1, patag.EjecutarSQL(new object[] { "select 1" }, out object rows, out string error));
            Assert.Equal(new object[] { "select 1" }, rows);
            Assert.Equal("", error);
        }

        [Fact]
        public void ProviderDataIsStoredAndReadBack()
        {
            using var server = new Server(0, 600, log);
            var patag = Connect(server, "ana", "clave");
            object owner = null, parameters = "x";

            // The stub returns null from AS_ApplyUpdates; the test expects the client to give
            // DBNull.Value for it.
            Assert.Equal(DBNull.Value, patag.AS_ApplyUpdates("clientes", new object[] { 1 }, 0, out int errors, ref owner));
            Assert.Equal(0, errors);
            patag.AS_ApplyUpdates("clientes", new object[] { 2 }, 0, out errors, ref owner);
            // Names are joined with commas, so with one provider the text is just "clientes".
            Assert.Equal("clientes", patag.AS_GetProviderNames());
            // A Count of -1 skips the server's Take, so both queued deltas come back in the order
            // they were applied.
            Assert.Equal(new object[] { new object[] { 1 }, new object[] { 2 } }, patag.AS_GetRecords("clientes", -1, out int count, 0, null, ref parameters, ref owner));
            Assert.Equal(2, count);
            Assert.Equal("", parameters);
            // The null CommandText reaches the server as "", and the single object "x" as the
            // array {"x"}.
            Assert.Contains("CommandText=\"\", Params={\"x\"}", log.ToString());
            Assert.Equal(new object[] { new object[] { 1 } }, patag.AS_GetRecords("clientes", 1, out count, 0, "", ref parameters, ref owner));
            owner = "o";
            Assert.Equal("o", patag.AS_GetParams("clientes", ref owner));
            Assert.Equal("fila", patag.AS_RowRequest("clientes", "fila", 1, ref owner));
            patag.AS_Execute("clientes", "borrar", ref parameters, ref owner);
            Assert.Contains("AS_Execute(ProviderName=\"clientes\", CommandText=\"borrar\"", log.ToString());
            Assert.Equal(new object[] { "" }, patag.AS_DataRequest("clientes", DBNull.Value));
            Assert.Throws<InvalidCastException>(() => patag.AS_DataRequest("clientes", "x"));
        }

        [Fact]
        public void ServerFaultsBecomeComExceptionsWithoutReconnecting()
        {
            using var server = new Server(0, 600, log);
            var patag = Connect(server);
            object value = null;
            var calls = new Action[]
            {
                () => patag.AS_ApplyUpdates("p", null, 0, out _, ref value),
                () => patag.AS_GetRecords("p", -1, out _, 0, "", ref value, ref value),
                () => patag.AS_DataRequest("p", DBNull.Value),
                () => patag.AS_GetProviderNames(),
                () => patag.AS_GetParams("p", ref value),
                () => patag.AS_RowRequest("p", null, 0, ref value),
                () => patag.EjecutarSQL(new object[0], out _, out _),
                () => patag.Generic(DBNull.Value, out _),
            };

            foreach (var call in calls)
                Assert.Equal("La sesión no ha ingresado: llame primero a ProgramLogin", Assert.Throws<COMException>(call).Message);
            // Checks that no fault made the client log in on its own.
            Assert.DoesNotContain("ProgramLogin(", log.ToString());
        }

        [Fact]
        public void LostSessionsLogInAgainAndRepeatTheCall()
        {
            using var server = new Server(0, 1, log);
            var sql = Connect(server, "ana", "clave");
            var records = Connect(server, "ana", "clave");
            var generic = Connect(server, "ana", "clave");
            var refused = Connect(server, "ana", "");
            object value = "";
            // 2.5 s is past the one-second idle limit, so the server closes all four sessions
            // before the calls below.
            Thread.Sleep(2500);

            Assert.Equal(1, sql.EjecutarSQL(new object[] { "select 1" }, out _, out _));
            Assert.Equal(new object[0], records.AS_GetRecords("p", -1, out _, 0, "", ref value, ref value));
            // Five logins: three at Connect (the refused one sends an empty key and does not
            // match) plus one again each for sql and records; generic is expected to fail instead.
            Assert.Equal(5, log.ToString().Split("ProgramLogin(pDataIN={\"ana\", \"clave\"})").Length - 1);
            var lost = Assert.Throws<COMException>(() => generic.Generic(DBNull.Value, out _));
            Assert.StartsWith("System.ServiceModel.CommunicationException", lost.Message);
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", lost.Message);
            // The expected message is the server's ProgramLogin refusal, so this call is expected
            // to fail while logging in again with the empty key.
            Assert.Equal("Usuario y clave son obligatorios", Assert.Throws<COMException>(() => refused.AS_GetProviderNames()).Message);
        }

        /// <summary>A server log that holds up each call given the value "slow" for two seconds before the server runs it.</summary>
        class SlowLog : StringWriter
        {
            public override void WriteLine(string value)
            {
                if (value.Contains("\"slow\""))
                    Thread.Sleep(2000);
                base.WriteLine(value);
            }
        }

        [Fact]
        public void WritesThatTimeOutAreReportedAndNotRepeated()
        {
            using var server = new Server(0, 600, new SlowLog());
            var updates = Connect(server, "ana", "clave");
            var sql = Connect(server, "ana", "clave");
            foreach (var patag in new[] { updates, sql })
                ((IContextChannel)typeof(KGnPatag).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(patag)).OperationTimeout = TimeSpan.FromSeconds(1);
            object owner = null;

            Assert.Equal("System.TimeoutExceptionEl tiempo de inactividad ha sido superado, por favor ingrese nuevamente",
                Assert.Throws<COMException>(() => updates.AS_ApplyUpdates("clientes", new object[] { "slow" }, 0, out _, ref owner)).Message);
            // EjecutarSQL's message is expected to put two spaces after the exception's type name,
            // unlike AS_ApplyUpdates above.
            Assert.StartsWith("System.TimeoutException  ", Assert.Throws<COMException>(() => sql.EjecutarSQL(new object[] { "slow" }, out _, out _)).Message);
        }

        [Fact]
        public void DisposeClosesTheSession()
        {
            using var server = new Server(0, 1, log);
            var patag = Connect(server, "ana", "clave");

            patag.Dispose();

            Assert.Throws<COMException>(() => patag.BuscarFechaServidor());
            // The server logs "session ended" only on an end record, so this shows that Dispose
            // closed the session rather than the idle limit.
            Assert.Contains("[ana/] session ended", log.ToString());
            var lost = Connect(server, "ana", "clave");
            // 1.5 s is past the one-second idle limit. Unlike EjecutarSQL and AS_GetRecords in the
            // lost-session test, BuscarFechaServidor is expected to fail after the server drops
            // the session.
            Thread.Sleep(1500);
            Assert.Throws<COMException>(() => lost.BuscarFechaServidor());
            lost.Dispose();
        }
    }
}
