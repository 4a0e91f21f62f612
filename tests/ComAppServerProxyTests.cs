namespace AppServerBridge.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using AppServer;
    using Xunit;

    public class StandInServer : IDisposable
    {
        public readonly string Port;
        public ServiceHost Host;

        public StandInServer()
        {
            // Port 0 lets the operating system pick a free port; the listener is stopped at once
            // so the service host can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            this.Host = Program.Start(int.Parse(this.Port));
        }

        /// <summary>
        /// The new host gives up all sessions of the old one, so open proxies must reconnect, while
        /// the static provider store and call log stay.
        /// </summary>
        public void Restart()
        {
            this.Host.Close();
            this.Host = Program.Start(int.Parse(this.Port));
        }

        public void Dispose() => this.Host.Close();
    }

    public class ComAppServerProxyTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer server;

        public ComAppServerProxyTests(StandInServer server) => this.server = server;

        /// <summary>
        /// Asserts a login code of 0, so a failed login stops the test here rather than in a later
        /// call.
        /// </summary>
        private ComAppServerProxy LoggedIn(string user = "ana")
        {
            var proxy = new ComAppServerProxy();
            proxy.Set_Appserver("localhost", this.server.Port);
            Assert.Equal(0, proxy.ProgramLogin(new object[] { user, "secret" }, out _, out _));
            return proxy;
        }

        /// <summary>
        /// Reads the newest entry; this holds because xUnit runs the tests of one class one at a
        /// time, so no other call lands in between.
        /// </summary>
        private static string LastCall() => AppServerService.Calls.Last();

        private static void Store(ComAppServerProxy proxy, string provider, string data)
        {
            object ownerData = "";
            // The UTF-8 bytes of "x" are one byte long, which is why the line expected from Store
            // in the timeout test reads bytes[1].
            proxy.AS_ApplyUpdates(provider, System.Text.Encoding.UTF8.GetBytes(data), -1, out _, ref ownerData);
        }

        /// <summary>
        /// Makes the call time out on the client while the server still runs it: the server is
        /// held for two seconds, the channel waits one. Gives the count of the logged line.
        /// </summary>
        private static int TimedOutRuns(ComAppServerProxy proxy, Action call, string line)
        {
            // Reads the proxy's private field com by reflection, so renaming that field breaks
            // every test that uses this helper.
            var channel = (IContextChannel)typeof(ComAppServerProxy).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
            channel.OperationTimeout = TimeSpan.FromSeconds(1);
            Task<Exception> running;
            // The server's Log takes the lock on Calls before the operation body runs, so holding
            // it here stalls the call on the server for two seconds while the client gives up
            // after one.
            lock (AppServerService.Calls)
            {
                running = Task.Run(() => Record.Exception(call));
                Thread.Sleep(2000);
            }
            // Result waits for the call to end; the proxy hands the client-side timeout on as a
            // COMException.
            Assert.IsType<COMException>(running.Result);
            // Polls for up to 50 × 100 ms = 5 s until the server has logged the released call.
            for (int wait = 0; wait < 50 && !AppServerService.Calls.Contains(line); wait++)
            {
                Thread.Sleep(100);
            }
            // The extra wait gives a second copy of the call, if one was sent, time to be logged
            // before the count is taken.
            Thread.Sleep(300);
            return AppServerService.Calls.Count(logged => logged == line);
        }

        [Fact]
        public void ProgramLoginAnswersWithTheUserOrRefuses()
        {
            using (var proxy = new ComAppServerProxy())
            {
                proxy.Set_Appserver("localhost", this.server.Port);
                Assert.Equal(0, proxy.ProgramLogin(new object[] { "ana", "secret" }, out object dataOut, out _));
                Assert.Equal(new object[] { "ana" }, (object[])dataOut);
                // An empty user name is refused by the server with code 1 and its own message.
                Assert.Equal(1, proxy.ProgramLogin(new object[] { "", "secret" }, out _, out string error));
                Assert.Contains("no user", error);
            }
        }

        [Fact]
        public void GenericEchoesTheItems()
        {
            using (var proxy = LoggedIn())
            {
                Assert.Equal(2, proxy.Generic(new object[] { "a", "b" }, out object dataOut));
                Assert.Equal(new object[] { "a", "b" }, (object[])dataOut);
            }
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServerClock()
        {
            using (var proxy = LoggedIn())
            {
                // Client and server run on one machine, so a minute either way allows for any
                // delay.
                Assert.InRange(proxy.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void ActualizarSalidasReachesTheServer()
        {
            using (var proxy = LoggedIn())
            {
                proxy.ActualizarSalidas("P01");
                Assert.Equal("ActualizarSalidas(\"P01\")", LastCall());
            }
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesOnePathAProgram()
        {
            using (var proxy = LoggedIn())
            {
                proxy.BuscarPathProgramaArreglo(new object[] { "A", "B" }, "x", "T", "U", out object dataOut);
                // The server builds one "type/user/program?params" string for each program it is
                // given.
                Assert.Equal(new object[] { "T/U/A?x", "T/U/B?x" }, (object[])dataOut);
            }
        }

        [Fact]
        public void GenerarRMTCountsTheItems()
        {
            using (var proxy = LoggedIn())
            {
                Assert.Equal(3, proxy.GenerarRMT(new object[] { "a", "b", "c" }));
            }
        }

        [Fact]
        public void AsignaEmpresaSetsTheSessionsCompany()
        {
            using (var proxy = LoggedIn())
            {
                proxy.AsignaEmpresa(new object[] { "ACME" });
                // The server answers EjecutarSQL with statement, user and company, so index 2
                // shows the company set in this same session.
                proxy.EjecutarSQL(new object[] { "SELECT 1" }, out object dataOut, out _);
                Assert.Equal("ACME", ((object[])dataOut)[2]);
            }
        }

        [Fact]
        public void EjecutarSQLRunsTheStatementOrGivesTheError()
        {
            using (var proxy = LoggedIn("eva"))
            {
                Assert.Equal(0, proxy.EjecutarSQL(new object[] { "SELECT 1" }, out object dataOut, out _));
                // The company is null because this proxy opened a new session and never set one:
                // state is kept per session.
                Assert.Equal(new object[] { "SELECT 1", "eva", null }, (object[])dataOut);
                Assert.Equal(1, proxy.EjecutarSQL(new object[] { "" }, out _, out string error));
                Assert.Contains("statement", error);
                // A count of 1 means the timed-out statement reached the server once and was not
                // sent again.
                Assert.Equal(1, TimedOutRuns(proxy, () => proxy.EjecutarSQL(new object[] { "UPDATE stock" }, out _, out _), "EjecutarSQL({\"UPDATE stock\"})"));
            }
        }

        [Fact]
        public void AS_GetProviderNamesListsTheStoredProviders()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Names", "x");
                // The store is shared by all tests, so other provider names may be listed too;
                // only membership is checked.
                Assert.Contains("Names", ((string)proxy.AS_GetProviderNames()).Split(','));
            }
        }

        [Fact]
        public void AS_GetParamsAnswersWithTheOwnerData()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Params", "x");
                object ownerData = "tag";
                Assert.Equal("Params:tag", proxy.AS_GetParams("Params", ref ownerData));
            }
        }

        [Fact]
        public void AS_GetRecordsReturnsTheStoredPacket()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Records", "packet");
                object parameters = new object[] { "p" }, ownerData = "";
                var packet = (byte[])proxy.AS_GetRecords("Records", -1, out int recsOut, 0, "SELECT", ref parameters, ref ownerData);
                Assert.Equal("packet", System.Text.Encoding.UTF8.GetString(packet));
                Assert.Equal(1, recsOut);
            }
        }

        [Fact]
        public void AS_ApplyUpdatesStoresTheDeltaAndGivesDBNullForNull()
        {
            using (var proxy = LoggedIn())
            {
                object ownerData = "o";
                // The server returns null, which reaches the caller as DBNull.Value.
                Assert.Equal(DBNull.Value, proxy.AS_ApplyUpdates("Apply", new byte[3], 5, out int errors, ref ownerData));
                Assert.Equal(0, errors);
                Assert.Equal("AS_ApplyUpdates(\"Apply\", bytes[3], 5, \"o\")", LastCall());
                // The same once-only check as for EjecutarSQL, here for a stored packet.
                Assert.Equal(1, TimedOutRuns(proxy, () => Store(proxy, "Once", "x"), "AS_ApplyUpdates(\"Once\", bytes[1], -1, \"\")"));
            }
        }

        [Fact]
        public void AS_DataRequestAnswersWithTheData()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Data", "x");
                // The server answers with its own formatting of the data: strings quoted, numbers
                // bare, arrays in braces.
                Assert.Equal("{\"a\", 1}", proxy.AS_DataRequest("Data", new object[] { "a", 1 }));
            }
        }

        [Fact]
        public void AS_RowRequestAnswersWithTheRow()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Row", "x");
                object ownerData = "";
                Assert.Equal("r1", proxy.AS_RowRequest("Row", "r1", 2, ref ownerData));
            }
        }

        [Fact]
        public void AS_ExecuteReachesTheServer()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Exec", "x");
                object parameters = "p", ownerData = "o";
                proxy.AS_Execute("Exec", "DELETE", ref parameters, ref ownerData);
                Assert.Equal("AS_Execute(\"Exec\", \"DELETE\", \"p\", \"o\")", LastCall());
            }
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            // No using block, since disposing is the step under test.
            var proxy = LoggedIn();
            proxy.Dispose();
            var error = Assert.Throws<COMException>(() => proxy.BuscarFechaServidor());
            Assert.Contains("Disposed", error.Message);
        }

        [Fact]
        public void InputsAreNormalisedBeforeTheyAreSent()
        {
            using (var proxy = LoggedIn())
            {
                Store(proxy, "Rules", "x");
                object parameters = DBNull.Value, ownerData = "";
                proxy.AS_GetRecords("Rules", -1, out _, 0, null, ref parameters, ref ownerData);
                // A null command text arrives as an empty string and DBNull parameters arrive as
                // an array holding one empty string.
                Assert.Equal("AS_GetRecords(\"Rules\", -1, 0, \"\", {\"\"}, \"\")", LastCall());
                // After the call the ref argument holds an empty string, not the DBNull passed in.
                Assert.Equal("", parameters);
                parameters = 5;
                proxy.AS_GetRecords("Rules", -1, out _, 0, "", ref parameters, ref ownerData);
                // A single value such as 5 is sent wrapped in a one-element array.
                Assert.Equal("AS_GetRecords(\"Rules\", -1, 0, \"\", {5}, \"\")", LastCall());
                proxy.Generic(DBNull.Value, out _);
                Assert.Equal("Generic({\"\"})", LastCall());
                proxy.AS_DataRequest("Rules", DBNull.Value);
                Assert.Equal("AS_DataRequest(\"Rules\", {\"\"})", LastCall());
            }
        }

        [Fact]
        public void ErrorsArriveAsCOMExceptions()
        {
            using (var proxy = LoggedIn())
            {
                object ownerData = "";
                var fault = Assert.Throws<COMException>(() => proxy.AS_GetParams("Missing", ref ownerData));
                // The server's fault message reaches the caller unchanged as the COMException
                // message.
                Assert.Equal("Provider Missing holds nothing", fault.Message);
                // A string where the server expects an array gives a COMException whose message
                // names InvalidCastException.
                var cast = Assert.Throws<COMException>(() => proxy.BuscarPathProgramaArreglo("A", "", "", "", out _));
                Assert.Contains("System.InvalidCastException", cast.Message);
            }
        }

        [Fact]
        public void AS_GetRecordsReconnectsAndReplaysTheLogin()
        {
            using (var proxy = LoggedIn("rita"))
            {
                Store(proxy, "Restart", "kept");
                // The restart drops the proxy's session; the stored packet stays because the
                // provider store is static.
                this.server.Restart();
                object parameters = "", ownerData = "";
                Assert.NotNull(proxy.AS_GetRecords("Restart", -1, out _, 0, "", ref parameters, ref ownerData));
                // Two logins for rita, the first one and the one replayed on reconnecting; the
                // name is used by no other test, so the count is not disturbed.
                Assert.Equal(2, AppServerService.Calls.Count(call => call == "ProgramLogin({\"rita\", \"secret\"})"));
            }
        }

        [Fact]
        public void ProgramLoginFailsWhenTheLoginBreaksOffOnTheWire()
        {
            using (var proxy = LoggedIn())
            {
                // The restart breaks the channel, so this login fails on the wire instead of being
                // answered.
                this.server.Restart();
                Assert.Equal(1, proxy.ProgramLogin(new object[] { "ana", "secret" }, out _, out string error));
                Assert.NotEmpty(error);
                // The error is not the server's refusal text, which shows it came from the broken
                // connection.
                Assert.DoesNotContain("no user", error);
            }
        }
    }
}
