/*
 * Runs the hc_appCtrl2 program as a separate mono process against a pipe server in the test, and
 * checks its process, window and monitoring handlers by sending request packets and reading the
 * replies. The fixture owns the server, the program and the reply tables for the whole test class,
 * and each test adds its own xlogo window. Most requests go through Ask, which registers a
 * completion source under a fresh request id before sending, so a reply that comes back quickly is
 * not lost. Window changes are checked through WinApi by polling, since a reply can arrive before
 * the window has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using brarenex.pipe;
using hc_appControl.Control_WindowAndProgram;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    /// <summary>hc_appCtrl2 started as a program against a pipe server that plays the monitor.</summary>
    public class AppCtrl2Fixture : IDisposable
    {
        /// <summary>
        /// Pipe server in the monitor's place; the program under test joins it as its clients.
        /// </summary>
        public readonly Server Server;
        /// <summary>
        /// Names of clients that have registered; the test constructor waits until three are
        /// present.
        /// </summary>
        public readonly ConcurrentDictionary<string, bool> Registered = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// One completion source per request id. The test and the DataReceived handler both use
        /// GetOrAdd, so whichever comes first creates it and the other finds it.
        /// </summary>
        public readonly ConcurrentDictionary<int, TaskCompletionSource<Packet>> Replies =
            new ConcurrentDictionary<int, TaskCompletionSource<Packet>>();
        /// <summary>
        /// Replies counted per request id, so a test can check that a request got exactly one
        /// answer.
        /// </summary>
        public readonly ConcurrentDictionary<int, int> ReplyCount = new ConcurrentDictionary<int, int>();
        private readonly Process _program;

        public AppCtrl2Fixture()
        {
            // A fresh GUID-based pipe name per fixture keeps separate runs from joining each
            // other's server.
            var pipeName = "ctrl" + Guid.NewGuid().ToString("N");
            Server = new Server(pipeName);
            Server.ClientRegistered += (s, name) => Registered[name] = true;
            Server.DataReceived += (s, p) => ReplyCount.AddOrUpdate(p.RequestId, 1, (_, n) => n + 1);
            // This handler runs after the counting one. A reply for an id not yet asked for
            // creates the source, so a later GetOrAdd finds it already completed; TrySetResult
            // keeps only the first reply for an id.
            Server.DataReceived += (s, p) => Replies.GetOrAdd(p.RequestId, _ => new TaskCompletionSource<Packet>()).TrySetResult(p);
            // The server is listening before the program is launched.
            Server.Start();
            // The program's build output, found by climbing four folders up from the test output
            // folder.
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../hc_appCtrl2/bin/Debug/net48/hc_appCtrl2.exe"));
            // The pipe name is the program's only argument, which is how it knows which server to
            // join.
            _program = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {pipeName}") { UseShellExecute = false });
        }

        public void Dispose()
        {
            _program.Kill();
            Server.Stop();
        }
    }

    /// <summary>
    /// Shares the "desktop" collection, so it does not run at the same time as other test classes
    /// in that collection.
    /// </summary>
    [Collection("desktop")]
    public class AppCtrl2Tests : IClassFixture<AppCtrl2Fixture>, IDisposable
    {
        /// <summary>
        /// Static and only ever increased, so request ids stay unique across all tests that share
        /// the fixture's reply tables.
        /// </summary>
        private static int _requestId;
        private readonly AppCtrl2Fixture _fixture;
        private readonly Process _xlogo;

        public AppCtrl2Tests(AppCtrl2Fixture fixture)
        {
            _fixture = fixture;
            // Waits up to 20 s for the three handlers to register. This runs for every test, but
            // Registered lives in the fixture, so after the first test it passes at once.
            Assert.True(AppControlTests.WaitFor(() => _fixture.Registered.Count == 3, 20000));
            // Each test gets its own xlogo window, killed in Dispose.
            _xlogo = Process.Start("/usr/bin/xlogo");
        }

        public void Dispose() => _xlogo.Kill();

        /// <summary>
        /// Sends one request to the named client and waits up to 20 s for the reply with the same
        /// request id. Data1 is set only when data1 is given; data2 is sent as it is.
        /// </summary>
        private async Task<Packet> Ask(string client, Command command, object data1 = null, int data2 = 0)
        {
            var packet = new Packet { IdReceiver = client, Command = command, RequestId = ++_requestId, Data2 = data2 };
            if (data1 != null) packet.Data1 = JToken.FromObject(data1);
            // Registered before Send, so a reply that arrives before the await still completes
            // this source.
            var reply = _fixture.Replies.GetOrAdd(packet.RequestId, _ => new TaskCompletionSource<Packet>());
            Assert.True(_fixture.Server.Send(packet));
            // WithTimeout throws TimeoutException after 20 s, so a lost reply fails the test
            // instead of hanging it.
            return await reply.Task.WithTimeout(20000);
        }

        /// <summary>
        /// Asks AppWindowCtrl for the xlogo window by program path and window class and returns the
        /// WinHandle field of the reply.
        /// </summary>
        private async Task<int> Handle()
        {
            var reply = await Ask("AppWindowCtrl", Command.GetWindowHandle, new { Path = "/usr/bin/xlogo", ClassName = "XLogo" });
            return (int)(await reply.Data1Async<JObject>())["WinHandle"];
        }

        [Fact]
        public void TheProgramConnectsItsThreeHandlers()
        {
            // Sorted, so the check does not depend on the order in which the handlers registered.
            Assert.Equal(new[] { "AppProcessCtrl", "AppWindowCtrl", "AppWindowMonitor" }, _fixture.Registered.Keys.OrderBy(k => k));
        }

        [Fact]
        public async Task ProcessRequestsFindTheProcessByWindowPathOrId()
        {
            var handle = await Handle();
            // A real window handle gives the process that owns the window, the xlogo this test
            // started.
            var byWindow = await Ask("AppProcessCtrl", Command.GetProcessInfo, new { WinHandleCtrl = handle });
            Assert.Equal(_xlogo.Id, (int)(await byWindow.Data1Async<JObject>())["ProcessId"]);
            // A handle with no window behind it gives ProcessId 0 rather than a failure.
            var noWindow = await Ask("AppProcessCtrl", Command.GetProcessInfo, new { WinHandleCtrl = 12345 });
            Assert.Equal(0, (int)(await noWindow.Data1Async<JObject>())["ProcessId"]);

            // A second xlogo lets the test tell the two lookups by path apart.
            var second = Process.Start("/usr/bin/xlogo");
            try
            {
                // With a ProcessId in the request, that process is returned even though a newer
                // one runs the same program.
                var byId = await Ask("AppProcessCtrl", Command.GetProcessInfo, new { ProcessPath = "/usr/bin/xlogo", ProcessId = _xlogo.Id });
                Assert.Equal(_xlogo.Id, (int)(await byId.Data1Async<JObject>())["ProcessId"]);
                // With only the path, the newest process is returned: second started later, so its
                // id is expected.
                var newest = await Ask("AppProcessCtrl", Command.GetProcessInfo, new { ProcessPath = "/usr/bin/xlogo" });
                Assert.Equal(second.Id, (int)(await newest.Data1Async<JObject>())["ProcessId"]);
            }
            finally
            {
                second.Kill();
            }

            var none = await Ask("AppProcessCtrl", Command.GetProcessInfo, new { ProcessPath = "/no/such/program" });
            Assert.Equal(0, (int)(await none.Data1Async<JObject>())["ProcessId"]);
            Assert.Equal(Code.S, (await Ask("AppProcessCtrl", Command.IsAppCtrl)).Code);
            var list = await (await Ask("AppProcessCtrl", Command.GetProcessList)).Data1Async<JArray>();
            Assert.Contains(list, p => (string)p["ProcessName"] == "xlogo");
        }

        [Fact]
        public async Task WindowRequestsFindMoveHideAndDescribeTheWindow()
        {
            var handle = await Handle();
            // the search for a window that is not there goes on for about 60 s: it holds no later request
            Assert.True(_fixture.Server.Send(new Packet
            {
                IdReceiver = "AppWindowCtrl", Command = Command.GetWindowHandle, RequestId = ++_requestId,
                Data1 = JToken.FromObject(new { Path = "/no/such/program" })
            }));
            // Path "tab" does no search: the WinHandle sent comes back as it is, 77 here.
            var tab = await Ask("AppWindowCtrl", Command.GetWindowHandle, new { Path = "tab", WinHandle = 77 });
            Assert.Equal(77, (int)(await tab.Data1Async<JObject>())["WinHandle"]);

            // X 0 and Y 10 are sent. The checks below expect the window centred horizontally on a
            // 1280-pixel-wide screen, at Left (1280 - 300) / 2 = 490, while Top keeps the 10.
            await Ask("AppWindowCtrl", Command.SetWindowPos, new { Path = "tab", WinHandle = handle, Width = 300, Height = 200, X = 0, Y = 10 });
            // Polls the window rectangle until its width is 300, rather than checking once after
            // the reply.
            Assert.True(AppControlTests.WaitFor(() => WinApi.GetWindowRect((IntPtr)handle, out var r) && r.Right - r.Left == 300));
            // GetWindowInfo takes the bare handle as Data1, not an object.
            var info = await (await Ask("AppWindowCtrl", Command.GetWindowInfo, handle)).Data1Async<JObject>();
            Assert.Equal(_xlogo.Id, (int)info["Pid"]);
            Assert.Equal("/usr/bin/xlogo", (string)info["Path"]);
            Assert.Equal(200, (int)info["Height"]);
            Assert.Equal((1280 - 300) / 2, (int)info["Left"]);
            Assert.Equal(10, (int)info["Top"]);
            // A handle with no window gives a reply with no Data1.
            Assert.Null((await Ask("AppWindowCtrl", Command.GetWindowInfo, 12345)).Data1);

            // Data2 = 1 hides the window.
            await Ask("AppWindowCtrl", Command.HideWindow, new { Path = "tab", WinHandle = handle }, 1);
            Assert.False(WinApi.IsWindowVisible((IntPtr)handle));
            // With Data2 left at 0 the window is shown again. The check after the next one waits
            // until it is back at 490 by 10.
            await Ask("AppWindowCtrl", Command.HideWindow, new { Path = "tab", WinHandle = handle });
            Assert.True(WinApi.IsWindowVisible((IntPtr)handle));
            Assert.True(AppControlTests.WaitFor(() => WinApi.GetWindowRect((IntPtr)handle, out var r) && r.Left == (1280 - 300) / 2 && r.Top == 10));

            // AppWindowCtrl does not handle IsAppCtrl, so it answers F with the text "not
            // command".
            var unknown = await Ask("AppWindowCtrl", Command.IsAppCtrl);
            Assert.Equal(Code.F, unknown.Code);
            Assert.Equal("not command", unknown.Data1);
        }

        [Fact]
        public async Task MonitoringAddWatchesOncePerPathAndRefusesIllegalPaths()
        {
            // a path whose window never comes is refused once the search and the watch are over
            var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "c4" + Guid.NewGuid().ToString("N"))).FullName;
            // Built by hand rather than through Ask, because its reply comes only after a search
            // far longer than Ask's 20 s. Its source is registered before sending, and the reply
            // is awaited at the end of the test.
            var never = new Packet
            {
                IdReceiver = "AppWindowMonitor", Command = Command.MonitoringAdd, RequestId = ++_requestId,
                Data1 = JToken.FromObject(new { Path = Path.Combine(empty, "no-such-program") })
            };
            var neverReply = _fixture.Replies.GetOrAdd(never.RequestId, _ => new TaskCompletionSource<Packet>());
            Assert.True(_fixture.Server.Send(never));

            // Makes sure the xlogo window exists before it is put under watch.
            await Handle();
            var added = await Ask("AppWindowMonitor", Command.MonitoringAdd, new { Path = "/usr/bin/xlogo", ClassName = "XLogo" });
            Assert.Equal(Code.S, added.Code);
            // The reply repeats the path that is now watched.
            Assert.Equal("/usr/bin/xlogo", added.Data1);

            // The same path in upper case counts as already watched, so paths are compared without
            // regard to case.
            var again = await Ask("AppWindowMonitor", Command.MonitoringAdd, new { Path = "/USR/BIN/XLOGO" });
            Assert.Equal("Aleady exists", again.Data1);
            // A bare name with no folder is refused as an illegal path.
            var illegal = await Ask("AppWindowMonitor", Command.MonitoringAdd, new { Path = "xlogo" });
            Assert.Equal(Code.F, illegal.Code);
            Assert.Equal("Illegal path", illegal.Data1);
            // A plain string instead of an object in Data1 is refused with F.
            var unreadable = await Ask("AppWindowMonitor", Command.MonitoringAdd, "xlogo");
            Assert.Equal(Code.F, unreadable.Code);

            // a window that is open already is not watched: a file made beside its program brings no second answer
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "c4" + Guid.NewGuid().ToString("N"))).FullName;
            // A copy of xlogo in a fresh folder gives the test a program path whose folder it can
            // write into.
            var program = Path.Combine(folder, "xlogo");
            File.Copy("/usr/bin/xlogo", program);
            var own = Process.Start(program);
            try
            {
                var ownAdded = await Ask("AppWindowMonitor", Command.MonitoringAdd, new { Path = program });
                Assert.Equal(Code.S, ownAdded.Code);
                File.WriteAllText(Path.Combine(folder, "new"), "");
                await Task.Delay(2000);
                // Two seconds after the new file appears, the request still has only its one
                // reply.
                Assert.Equal(1, _fixture.ReplyCount[ownAdded.RequestId]);
            }
            finally
            {
                own.Kill();
                Directory.Delete(folder, true);
            }

            // Waits up to 90 s, since the search for the missing window takes about 60 s.
            var refused = await neverReply.Task.WithTimeout(90000);
            Assert.Equal(Code.F, refused.Code);
            Assert.Equal("Window not found", refused.Data1);
            Directory.Delete(empty);
        }
    }
}
