/*
 * Checks the brarenex.pipe server and client over real named pipes. It covers a request forwarded
 * from one client to another and back, data sent to the monitor, requests to clients that have
 * gone, clients that start connecting before the server exists, and broken frames written by a raw
 * pipe client. Each test gets a server on its own pipe name, started in the constructor and
 * stopped in Dispose. TaskTimeout puts a time limit on the awaits.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using brarenex.pipe;
using Xunit;

namespace tests
{
    /// <summary>
    /// Shares the "pipe" collection with ServiceTests, so the two classes do not run at the same
    /// time.
    /// </summary>
    [Collection("pipe")]
    public class PipeTests : IDisposable
    {
        private readonly string _pipeName = "test" + Guid.NewGuid().ToString("N");
        private readonly Server _server;

        public PipeTests()
        {
            _server = new Server(_pipeName);
            _server.Start();
        }

        public void Dispose() => _server.Stop();

        private async Task<Client> Connect(string name)
        {
            var client = new Client(name, Guid.NewGuid().ToString()) { PipeName = _pipeName };
            await client.Connect().WithTimeout();
            return client;
        }

        [Fact]
        public async Task ClientSendsRequestToAnotherClientAndGetsTheReply()
        {
            var a = await Connect("a");
            var b = await Connect("b");
            // b answers every packet it gets with the same command and request id and Data1
            // doubled; .Result blocks the handler until Data1 is read.
            b.DataReceived += (s, e) => b.Send(new Packet
            {
                Command = e.PData.Command, RequestId = e.PData.RequestId, Code = Code.S,
                Data1 = e.PData.Data1Async<int>().Result * 2
            });
            var reply = new TaskCompletionSource<Packet>();
            a.DataReceived += (s, e) => reply.TrySetResult(e.PData);

            // 21 goes out and 42 is expected back; IdReceiver routes the request through the
            // server to b.
            a.Send(new Packet { IdReceiver = "b", Command = Command.GetWindowInfo, RequestId = 7, Data1 = 21 });

            var packet = await reply.Task.WithTimeout();
            // The reply reaches a as a Res packet, with b as the sender and the request id kept.
            Assert.Equal(PacketType.Res, packet.PacketType);
            Assert.Equal("b", packet.IdSender);
            Assert.Equal(7, packet.RequestId);
            Assert.Equal(42, await packet.Data1Async<int>());
        }

        [Fact]
        public async Task BroadcastOfAnUnconnectedClientReachesTheMonitor()
        {
            var received = new TaskCompletionSource<Packet>();
            _server.DataReceived += (s, p) => received.TrySetResult(p);
            var connected = await Connect("1");
            // This client never connects. The checks show it still reports the monitor as
            // reachable, and its data reaches the server as a Send packet with IdSender "1", the
            // client connected in this process.
            var other = new Client("3", "x");

            Assert.True(other.MonitorConnected);
            other.SendDataToMonitor(new { Value = 5 }, "License");

            var packet = await received.Task.WithTimeout();
            Assert.Equal(PacketType.Send, packet.PacketType);
            Assert.Equal("License", packet.DataInfo);
            Assert.Equal("1", packet.IdSender);
            connected.Close();
        }

        [Fact]
        public async Task RequestToAClientThatIsGoneIsAnsweredWithF()
        {
            var a = await Connect("a");
            var b = await Connect("b");
            b.Close();
            // Gives the server time to notice that b is gone before a sends.
            await Task.Delay(300);
            var reply = new TaskCompletionSource<Packet>();
            a.DataReceived += (s, e) => reply.TrySetResult(e.PData);

            a.Send(new Packet { IdReceiver = "b", Command = Command.IsAppCtrl });

            var packet = await reply.Task.WithTimeout();
            Assert.Equal(Code.F, packet.Code);
            // The server answers for the missing client, with F and that client's name in Data1.
            Assert.Equal("client not connected: b", packet.Data1);
        }

        [Fact]
        public async Task ClientsWaitingForTheServerAllRegisterOnceItStarts()
        {
            var pipeName = _pipeName + "w";
            // Eight clients start connecting to a pipe that has no server yet.
            var clients = Enumerable.Range(0, 8).Select(i => new Client("w" + i, "g") { PipeName = pipeName }).ToList();
            var registered = clients.Select(c => c.Connect()).ToList();
            // The delay makes sure the clients are already waiting when the server starts.
            await Task.Delay(500);
            var server = new Server(pipeName);
            server.Start();
            try
            {
                // Every Connect task must finish within the default 10 s once the server runs.
                await Task.WhenAll(registered).WithTimeout();
            }
            finally
            {
                clients.ForEach(c => c.Close());
                server.Stop();
            }
        }

        [Theory]
        [InlineData(-1, 0)]
        [InlineData(100, 10)]
        public async Task ABrokenFrameClosesOnlyItsConnection(int length, int sent)
        {
            var raw = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            raw.Connect(5000);
            // An 11-byte header, zero except for the length BitConverter writes at offset 7,
            // followed by sent zero bytes. -1 claims a negative length; 100 claims more than the
            // 10 bytes that follow.
            var header = new byte[11 + sent];
            BitConverter.GetBytes(length).CopyTo(header, 7);
            raw.Write(header, 0, header.Length);
            raw.Flush();
            // For the negative length the server closes this connection, so a read returns 0, the
            // end of the stream.
            if (length < 0)
                Assert.Equal(0, await Task.Run(() => raw.Read(new byte[1], 0, 1)).WithTimeout());
            raw.Dispose();
            // A normal client still connects afterwards, so the broken frame ended only its own
            // connection.
            var a = await Connect("a");
            Assert.True(a.IsConnected);
        }
    }

    internal static class TaskTimeout
    {
        /// <summary>
        /// Waits for the task or for ms milliseconds, whichever comes first. On time-out it throws
        /// TimeoutException and leaves the task running; otherwise awaiting the task again passes
        /// on its exception.
        /// </summary>
        public static async Task WithTimeout(this Task task, int ms = 10000)
        {
            if (await Task.WhenAny(task, Task.Delay(ms)) != task) throw new TimeoutException();
            await task;
        }

        /// <summary>
        /// The same for tasks with a result, which is returned.
        /// </summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, int ms = 10000)
        {
            if (await Task.WhenAny(task, Task.Delay(ms)) != task) throw new TimeoutException();
            return await task;
        }
    }
}
