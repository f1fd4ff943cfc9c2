/*
 * Runs an FNetServer on a free loopback port for each test instance and drives it with raw sockets
 * or FNetMng connections. Every server event except SendDataBytes goes into mServerLog as text
 * from Describe, and tests wait on those entries through Logged. On the wire a packet is an 8-byte
 * head (ushort command, int body length, ushort pack index) followed by the body, as Packet builds
 * and ReadExactly reads. Client-side tests step FNetMng with a fake clock, mNow, advanced by 10
 * per tick. Dispose clears FNetMng and disconnects the server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace SyvaNex.Tests
{
    public class NetTests : IDisposable
    {
        readonly int mPort = TestUtil.FreePort();
        readonly FNetServer mServer = new FNetServer();
        readonly ConcurrentQueue<string> mServerLog = new ConcurrentQueue<string>();
        /// <summary>
        /// Fake time fed to FNetMng.Update; it moves only when a test ticks.
        /// </summary>
        ulong mNow = 1000;

        public NetTests()
        {
            foreach (FNetServer.EEvent e in Enum.GetValues(typeof(FNetServer.EEvent)))
            {
                var name = e;
                if (name != FNetServer.EEvent.SendDataBytes) mServer.AddEvent(e, args => mServerLog.Enqueue(Describe(name, args)));
            }
            Assert.True(mServer.Startup("127.0.0.1", mPort, 10));
        }

        /// <summary>
        /// When the args carry a body it gives "name cmd text", for example "ReceiveData 100 hi",
        /// or "empty" for a zero-length body; otherwise just the event name. Reading the string
        /// moves the body's Pos.
        /// </summary>
        static string Describe(FNetServer.EEvent name, FEventParams args) =>
            args is FNetServerEventParams s && s.Bytes != null ? $"{name} {s.Cmd} {(s.Bytes.Length > 0 ? s.Bytes.ReadStr() : "empty")}" : name.ToString();

        public void Dispose()
        {
            FNetMng.Clear();
            if (mServer.IsStartup) mServer.Disconnect();
        }

        /// <summary>
        /// Head is 2 + 4 + 2 bytes: command, the FBytes body length, then pack index. A null body
        /// gives length 0 and no body bytes.
        /// </summary>
        static byte[] Packet(ushort cmd, ushort packIndex, string body)
        {
            var bytes = new FBytes();
            if (body != null) bytes.Write(body);
            var head = BitConverter.GetBytes(cmd).Concat(BitConverter.GetBytes(bytes.Length)).Concat(BitConverter.GetBytes(packIndex));
            return head.Concat(bytes.GetRealSizeBytes()).ToArray();
        }

        static byte[] ReadExactly(Socket sock, int count)
        {
            var buffer = new byte[count];
            // Receive may return fewer bytes than asked for, so it loops until count bytes are in.
            for (int got = 0; got < count;) got += sock.Receive(buffer, got, count - got, SocketFlags.None);
            return buffer;
        }

        /// <summary>
        /// Waits up to the WaitUntil limit of 5000 ms for the exact entry text.
        /// </summary>
        bool Logged(string entry) => TestUtil.WaitUntil(() => mServerLog.Contains(entry));

        [Fact]
        public void ServerFramesPacketsEchoesHeartbeatsAndChecksPackIndex()
        {
            var welcome = new FBytes();
            welcome.Write("welcome");
            mServer.AddEvent(FNetServer.EEvent.ClientConnect, e => mServer.Send(((FNetServerEventParams)e).Client.Id, 500, welcome));
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            client.Connect("127.0.0.1", mPort);
            Assert.True(Logged("ClientConnect"));
            // The greeting sent on ClientConnect arrives first: command 500, then a body of the
            // length given at head byte 2.
            var head = ReadExactly(client, 8);
            Assert.Equal(500, BitConverter.ToUInt16(head, 0));
            Assert.Equal("welcome", new FBytes(ReadExactly(client, BitConverter.ToInt32(head, 2))).ReadStr());

            // Pack indexes go 0, 1, 2 in order; the heartbeat at 2 is echoed with the heart
            // command and a body length of 0.
            client.Send(Packet(100, 0, "hi"));
            Assert.True(Logged("ReceiveData 100 hi"));
            client.Send(Packet(302, 1, null));
            Assert.True(Logged("ReceiveData 302 empty"));
            client.Send(Packet(mServer.HeartCmd, 2, null));
            head = ReadExactly(client, 8);
            Assert.Equal(mServer.HeartCmd, BitConverter.ToUInt16(head, 0));
            Assert.Equal(0, BitConverter.ToInt32(head, 2));

            var body = new FBytes();
            body.Write("all");
            // Send without a client id reaches the connected client here.
            mServer.Send(7, body);
            head = ReadExactly(client, 8);
            Assert.Equal(7, BitConverter.ToUInt16(head, 0));
            Assert.Equal("all", new FBytes(ReadExactly(client, BitConverter.ToInt32(head, 2))).ReadStr());

            // Index 9 breaks the 0, 1, 2 sequence, so the server reports an error and drops the
            // client.
            client.Send(Packet(100, 9, "wrong index"));
            Assert.True(Logged("ServerNetError"));
            Assert.True(Logged("ClientClose"));
            Assert.Empty(mServer.ClientConnDic);

            // A client whose connection is reset while the server is busy with its last packet.
            var busy = new System.Threading.ManualResetEventSlim();
            // Blocks the server inside its handling of command 303 until busy is set, holding it
            // mid-packet.
            mServer.AddEvent(FNetServer.EEvent.ReceiveData, e => { if (((FNetServerEventParams)e).Cmd != 303) return; mServerLog.Enqueue("busy"); busy.Wait(5000); });
            var reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            reset.Connect("127.0.0.1", mPort);
            reset.Send(Packet(303, 0, null));
            Assert.True(Logged("busy"));
            // A zero linger timeout makes Close reset the connection instead of closing it
            // gracefully.
            reset.LingerState = new LingerOption(true, 0);
            reset.Close();
            // A send that meets the reset marks the server's socket not connected.
            var resetClient = mServer.ClientConnDic.Values.Single();
            // Sends repeatedly until a send meets the reset and Connected turns false.
            Assert.True(TestUtil.WaitUntil(() => { mServer.Send(resetClient.Id, 304, null); return !resetClient.Sock.Connected; }));
            // Disconnect runs while the handler is still blocked. After release the server logs
            // ServerDisconnect and refuses new connections.
            mServer.Disconnect();
            busy.Set();
            Assert.True(Logged("ServerDisconnect"));
            Assert.Throws<SocketException>(() => new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp).Connect("127.0.0.1", mPort));
        }

        [Fact]
        public void ServerClosesBrokenClientsAndKeepsAccepting()
        {
            Func<string, int> count = entry => mServerLog.Count(e => e == entry);
            Func<Socket> connect = () => { var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); s.Connect("127.0.0.1", mPort); return s; };

            // A client that breaks off inside a packet head is closed.
            var partial = connect();
            // Three bytes are fewer than the 8-byte head, and Shutdown ends the stream inside it.
            partial.Send(new byte[] { 100, 0, 5 });
            partial.Shutdown(SocketShutdown.Send);
            Assert.True(TestUtil.WaitUntil(() => count("ClientClose") == 1));

            // A head whose body is past MaxDataLength closes the client; it sends nothing more.
            var tooLong = connect();
            // 256 << 20 is a length field of 268435456 bytes.
            tooLong.Send(BitConverter.GetBytes((ushort)100).Concat(BitConverter.GetBytes(256 << 20)).Concat(BitConverter.GetBytes((ushort)0)).ToArray());
            Assert.True(TestUtil.WaitUntil(() => count("ClientClose") == 2));
            Assert.Contains("ServerNetError", mServerLog);

            // A client reset before the server takes it from the backlog does not stop accepting.
            var hold = new System.Threading.ManualResetEventSlim();
            // The once handler holds the first accepted client's ClientConnect, so gone is reset
            // while it waits to be accepted.
            mServer.AddEvent(FNetServer.EEvent.ClientConnect, e => hold.Wait(5000), true);
            var first = connect();
            var gone = connect();
            gone.LingerState = new LingerOption(true, 0);
            gone.Close();
            hold.Set();
            var next = connect();
            // next can be counted only if accepting continued past the reset connection.
            Assert.True(TestUtil.WaitUntil(() => count("ClientConnect") == 4));
        }

        [Fact]
        public void ClientConnectsSendsReceivesAndBeatsTheHeart()
        {
            mServer.AddEvent(FNetServer.EEvent.ReceiveData, e =>
            {
                var args = (FNetServerEventParams)e;
                // Echoes command 100 back as 101 with the same body.
                if (args.Cmd == 100) mServer.Send(args.Client.Id, 101, args.Bytes);
            });
            var net = FNetMng.Create("127.0.0.1", mPort);
            var events = new ConcurrentQueue<string>();
            foreach (FNetConnect.EEvent e in Enum.GetValues(typeof(FNetConnect.EEvent)))
            {
                var name = e;
                net.AddEvent(e, args => events.Enqueue(name == FNetConnect.EEvent.ReceiveData ? $"{name} {((FNetEventParams)args).Cmd}" : name.ToString()));
            }
            // Each tick moves the fake clock 10 ahead and updates every managed connection.
            Action tick = () => FNetMng.Update(mNow += 10);
            Assert.True(TestUtil.WaitUntil(() => events.Contains("ConnectSuccess"), tick));
            Assert.Equal("ConnectStart", events.First());
            // FNetMng finds the connection by host and port, and also as its first entry.
            Assert.Same(net, FNetMng.Get("127.0.0.1", mPort));
            Assert.Same(net, FNetMng.GetFirst());

            var bytes = new FBytes();
            bytes.Write("ping");
            net.Send(100, bytes);
            Assert.True(TestUtil.WaitUntil(() => events.Contains("ReceiveData 101"), tick));
            Assert.True(Logged("ReceiveData 100 ping"));

            // The next heartbeat goes out only after the echo of the last one, Interval apart.
            net.Heartbeat.Interval = 50;
            uint before = net.Heartbeat.SendedCount;
            for (int i = 0; i < 30; i++)
            {
                tick();
                System.Threading.Thread.Sleep(5);
            }
            // 30 ticks of 10 cover 300 units of fake time, so at an Interval of 50 at most 6
            // heartbeats fit. Waiting for each echo can lower that, hence the range 2 to 6.
            Assert.InRange(net.Heartbeat.SendedCount - before, 2u, 6u);
            Assert.True(net.IsConnected);

            // A packet the server never answers times out and closes the connection.
            net.Send(200, null, 30);
            Assert.True(TestUtil.WaitUntil(() => events.Contains("Disconnect"), tick));
            Assert.Contains("SendDataTimeout", events);

            FNetMng.Remove("127.0.0.1", mPort);
            // Removing an entry already gone is accepted without error.
            FNetMng.Remove("127.0.0.1", mPort);
            FNetMng.Clear();
            Assert.Empty(FNetMng.NetList);
        }

        [Fact]
        public void RefusedConnectionIsAConnectFail()
        {
            // The port comes from FreePort and nothing listens on it, so the connect is refused.
            var net = FNetMng.Create("127.0.0.1", TestUtil.FreePort(), 5);
            object failType = null;
            // The failure type arrives as Args[0].
            net.AddEvent(FNetConnect.EEvent.ConnectFailure, e => failType = e.Args[0]);
            Assert.True(TestUtil.WaitUntil(() => failType != null, () => FNetMng.Update(mNow += 10)));
            Assert.Equal(FNetConnect.EConnectFailType.ConnectFail, failType);
        }
    }
}
