using System;
using System.Threading.Tasks;
using foam_cswrapper;
using Xunit;

namespace Foam.Tests
{
    /// <summary>Job 3: exchange units over a connection on 127.0.0.1.</summary>
    public class ConnectionTests
    {
        /// <summary>Starts a listener on a free port of 127.0.0.1 that runs arg_onClient for each client.</summary>
        private static CsFoamConnection Listen(Func<CsFoamConnection, int> arg_onClient)
        {
            var lis = new CsFoamConnection(true);
            // Port 0 lets the system pick a free port. The callback casts its object argument to
            // CsFoamConnection and returns what arg_onClient returns.
            Assert.True(lis.startListen("127.0.0.1:0", (sConn, oConn, pArg) => arg_onClient((CsFoamConnection)oConn)));
            Assert.NotEqual(0, lis.Port);
            Assert.Equal("127.0.0.1", lis.IpAddress);
            return lis;
        }

        [Fact]
        public void ListenerAndClientExchangeUnits()
        {
            using var lis = Listen(con =>
            {
                var u = new CsFoamDataUnit();
                int err = 0;
                if (con.receiveData(u))
                {
                    // The handler doubles the client's Question, so 21 sent comes back as Answer
                    // 42.
                    u.setLong("Answer", u.getLong("Question", 0, ref err) * 2);
                    con.sendData(ref u);
                }
                // The handler disposes its own connection after one exchange.
                con.Dispose();
                return 0;
            });
            using var cli = new CsFoamConnection(false);
            Assert.True(cli.connectToServer("127.0.0.1:" + lis.Port, 2000));
            var q = new CsFoamDataUnit(true);
            q.setLong("Question", 21);
            Assert.True(cli.sendData(ref q));
            var a = new CsFoamDataUnit(true);
            Assert.True(cli.receiveDataTimeout(ref a, 5));
            int e = 0;
            Assert.Equal(42, a.getLong("Answer", 0, ref e));
            Assert.True(cli.disconnectFromServer());
            Assert.True(lis.stopListen());
        }

        [Fact]
        public async Task ReceiveEndsOnTimeoutBreakOrClose()
        {
            var closed = new TaskCompletionSource<bool>();
            using var lis = Listen(con =>
            {
                var u = new CsFoamDataUnit();
                // The handler's receive must return false once the client breaks and disconnects
                // without sending. That result is awaited at the end of the test.
                closed.SetResult(con.receiveData(u));
                con.Dispose();
                return 0;
            });
            // A tcp/port/address string connects at construction, so isOk reports the outcome
            // instead of a connectToServer call.
            var cli = new CsFoamConnection("tcp/" + lis.Port + "/127.0.0.1");
            Assert.True(cli.isOk());
            var a = new CsFoamDataUnit(true);
            // Nothing is ever sent to the client, so the timed receive fails and leaves the unit
            // without data.
            Assert.False(cli.receiveDataTimeout(ref a, 1));
            Assert.False(a.isData());
            // After clientBreak, a plain receive returns false instead of waiting.
            Assert.True(cli.clientBreak());
            Assert.False(cli.receiveData(a));
            Assert.True(cli.disconnectFromServer());
            Assert.False(await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void ConnectFailsHonestly()
        {
            var lis = new CsFoamConnection(true);
            Assert.True(lis.startListen("127.0.0.1:0", (s, o, p) => 0));
            // Stopping the listener frees its port, so the connect below finds nothing listening
            // there.
            string port = lis.Port.ToString();
            Assert.True(lis.stopListen());
            Assert.False(new CsFoamConnection(false).connectToServer("127.0.0.1:" + port, 1000));
            Assert.False(new CsFoamConnection("udp/" + port + "/127.0.0.1").isOk());
            // Reads the text of the last error, which the rejected udp connection type set.
            Assert.Equal("Invalid connection type", CsFec.GetErrorString(ref port));
            Assert.False(new CsFoamConnection("file/").isOk());
        }

        [Fact]
        public void UseSnfsSucceedsAgainWithInitAgain()
        {
            // UseSnfs is called twice to show that a repeated call succeeds too. The code and the
            // null err are checked after the second call, and then SetEnv(null) is called.
            int code = -1;
            Assert.True(CsFoamInit.UseSnfs(out string err, ref code));
            Assert.True(CsFoamInit.UseSnfs(out err, ref code));
            Assert.Equal(14336, code);
            Assert.Null(err);
            Assert.True(CsFoamInit.SetEnv(null));
        }
    }
}
