/*
 * Tests FNetSyncer clients relaying sync objects through an FNetSyncerServer, and FNetSyncHandle
 * decoding a sync body directly. Sync objects are identified by Uid. Their FNetSyncMember fields
 * are the members a handle tracks, each under an integer key in SyncFieldDic. The network test
 * starts a loopback server, connects two syncers, and steps FNetMng with the fake clock mNow
 * through Tick while waiting on queues filled by syncer events.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;

namespace SyvaNex.Tests
{
    public class SyncBox : IFNetSyncObj
    {
        public uint Uid { get; set; }
        public bool IsDisposed { get; set; }
        public void Dispose() => IsDisposed = true;

        /// <summary>
        /// Hp is SyncBox's only marked field, so a handle tracks one member. Said is unmarked and
        /// reaches copies only through Invoke.
        /// </summary>
        [FNetSyncMember(SyncFreq = FNetSyncHandle.FieldSyncFreq.JustOnce)]
        public int Hp;
        public string Said;

        public void Say(string words) => Said = words;
    }

    /// <summary>
    /// Not a sync object itself. SyncPath holds two of them so the tests can check that same-typed
    /// members keep separate keys.
    /// </summary>
    public class SyncPoint { [FNetSyncMember] public int X; }

    public class SyncPath : IFNetSyncObj
    {
        public uint Uid { get; set; }
        public bool IsDisposed { get; set; }
        public void Dispose() => IsDisposed = true;

        [FNetSyncMember] public SyncPoint From;
        [FNetSyncMember] public SyncPoint To;
    }

    public class SyncTests : IDisposable
    {
        readonly int mPort = TestUtil.FreePort();
        readonly FNetServer mServer = new FNetServer();
        ulong mNow = 1000;

        public void Dispose()
        {
            FNetMng.Clear();
            if (mServer.IsStartup) mServer.Disconnect();
        }

        FNetSyncer Connect()
        {
            var net = FNetMng.Create("127.0.0.1", mPort);
            var syncer = new FNetSyncer(net);
            Assert.True(TestUtil.WaitUntil(() => net.IsConnected, Tick));
            return syncer;
        }

        void Tick() => FNetMng.Update(mNow += 10);

        [Fact]
        public void ObjectsMembersAndCallsReachTheOtherClient()
        {
            // Registers the assembly so the receiving side can create SyncBox copies from the type
            // named in the bytes.
            Runtime.Add(typeof(SyncBox).Assembly);
            Assert.True(mServer.Startup("127.0.0.1", mPort, 10));
            var syncServer = new FNetSyncerServer(mServer);
            var a = Connect();
            var b = Connect();
            var created = new ConcurrentQueue<SyncBox>();
            var createdOnA = new ConcurrentQueue<SyncBox>();
            var removed = new ConcurrentQueue<object>();
            b.AddEvent(FNetSyncer.EEvent.CreateNetSyncObj, e => created.Enqueue((SyncBox)e.Args[0]));
            a.AddEvent(FNetSyncer.EEvent.CreateNetSyncObj, e => createdOnA.Enqueue((SyncBox)e.Args[0]));
            b.AddEvent(FNetSyncer.EEvent.RemoveSyncObj, e => removed.Enqueue(e.Args[0]));

            // The sender thread sends each member once at first; the server's copy takes it.
            var boxA = new SyncBox { Uid = 11, Hp = 7 };
            a.AddSyncObj(boxA);
            // The server keeps a handle per Uid; BindObj is its own copy of the object.
            Assert.True(TestUtil.WaitUntil(() => syncServer.NetSyncHandles.TryGetValue(11, out var h) && ((SyncBox)h.BindObj).Hp == 7, Tick));

            var boxB = new SyncBox { Uid = 22 };
            b.AddSyncObj(boxB);
            Assert.True(TestUtil.WaitUntil(() => created.Any(box => box.Uid == 11), Tick));
            var copy = created.First(box => box.Uid == 11);

            // A's second object reaches B once; A is not sent the objects it already holds.
            var boxA2 = new SyncBox { Uid = 12 };
            a.AddSyncObj(boxA2);
            Assert.True(TestUtil.WaitUntil(() => created.Any(box => box.Uid == 12), Tick));
            var copy2 = created.First(box => box.Uid == 12);

            boxA.Hp = 42;
            // Sends Hp again on request even though its frequency is JustOnce.
            a.ImmediatelySyncObjMembers(boxA, typeof(SyncBox).GetField("Hp"));
            Assert.True(TestUtil.WaitUntil(() => copy.Hp == 42, Tick));

            // With true the call runs locally at once, as Said shows, and is also repeated on the
            // copy at B.
            a.Invoke(new Action<string>(boxA.Say), true, "hello");
            Assert.Equal("hello", boxA.Said);
            Assert.True(TestUtil.WaitUntil(() => copy.Said == "hello", Tick));
            b.Invoke(new Action<string>(boxB.Say), false, "hi");
            Assert.True(TestUtil.WaitUntil(() => createdOnA.Any(box => box.Said == "hi"), Tick));

            // The server does not answer a removal, so it waits for no reply.
            a.RemoveSyncObj(boxA2);
            Assert.True(TestUtil.WaitUntil(() => removed.Contains(copy2), Tick));
            // One jump of 4000 in fake time: the connection stays up because the removal left no
            // reply pending.
            FNetMng.Update(mNow += 4000);
            Assert.True(a.Net.IsConnected);
            // B received both of A's objects; A received only B's, not its own back.
            Assert.Equal(new uint[] { 11, 12 }, created.Select(box => box.Uid).OrderBy(uid => uid));
            Assert.Equal(new uint[] { 22 }, createdOnA.Select(box => box.Uid));

            // A client that leaves has its objects removed on the others.
            a.Net.Close();
            Assert.True(TestUtil.WaitUntil(() => removed.Contains(copy), Tick));
        }

        [Fact]
        public void SyncBodyThatFillsItsBufferIsReadToTheEndOnly()
        {
            // Builds a handle straight from the object, with no network, to feed it a hand-made
            // body.
            var box = new SyncBox { Uid = 5 };
            var handle = new FNetSyncHandle(box);
            var bytes = new FBytes(32);
            // Body layout: the member's key via WriteInteger, then the encoded value.
            bytes.WriteInteger(handle.SyncFieldDic.Keys.Single());
            FBytes.Encode(9, bytes);
            // Trim brings the buffer down to its data, so the body fills it exactly and reading
            // must stop at Length.
            bytes.Trim();
            bytes.Pos = 0;
            handle.OnReceiveSync(bytes);
            Assert.Equal(9, box.Hp);
            Assert.Equal(bytes.Length, bytes.Pos);
        }

        [Fact]
        public void TwoMembersOfOneTypeSyncApart()
        {
            var path = new SyncPath { Uid = 3 };
            var handle = new FNetSyncHandle(path);
            var bytes = new FBytes();
            foreach (var field in handle.SyncFieldDic)
            {
                bytes.WriteInteger(field.Key);
                // Writes 1 under the key bound to From and 2 under the other. Both are SyncPoint,
                // so the values land apart only if each key maps to its own member.
                FBytes.Encode(field.Value.MemberBindObj == path.From ? 1 : 2, bytes);
            }
            bytes.Pos = 0;
            handle.OnReceiveSync(bytes);
            Assert.Equal(new[] { 1, 2 }, new[] { path.From.X, path.To.X });
        }
    }
}
