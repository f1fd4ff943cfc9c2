/*
 * Provides three pooled argument types for network events, each carrying a connection or client
 * reference, a command number and a payload. Their static factories fill fields on an instance
 * taken from FEventParams.Create. Each Dispose clears its own references before the base Dispose
 * releases the instance to the pool.
 */
namespace SyvaNex {
    public class FNetEventParams : FEventParams {
        public FNetConnect NetConnect;
        public ushort Cmd;
        public FBytes Bytes;

        /// <summary>
        /// Reads through NetConnect, so it throws NullReferenceException when NetConnect is null,
        /// as it is after Dispose.
        /// </summary>
        public virtual System.Net.Sockets.Socket ConnSocket { get => NetConnect.Sock; }

        public static FNetEventParams CreateArgs(FNetConnect net, params object[] args) {
            // Create is called with no arguments, so Args starts as an empty array and is then
            // replaced by the caller's args.
            var res = FEventParams.Create<FNetEventParams>();
            res.NetConnect = net;
            res.Args = args;
            return res;
        }

        public static FNetEventParams Create(FNetConnect net) {
            var res = FEventParams.Create<FNetEventParams>();
            res.NetConnect = net;
            return res;
        }

        public static FNetEventParams Create(FNetConnect net, ushort cmd, FBytes bytes) {
            var res = FEventParams.Create<FNetEventParams>();
            res.Cmd = cmd;
            res.NetConnect = net;
            res.Bytes = bytes;
            return res;
        }

        public override string ToString() {
            // A null payload is reported as length 0, for example "Cmd:3    Bytes Len:0".
            return $"Cmd:{Cmd}    Bytes Len:{(Bytes == null ? 0 : Bytes.Length)}";
        }

        /// <summary>
        /// Clears its own fields first because base.Dispose releases the instance; Cmd is left
        /// unchanged.
        /// </summary>
        public override void Dispose() {
            NetConnect = null;
            Bytes = null;
            base.Dispose();
        }
    }

    public class FNetReceiveEventParams : FEventParams {
        public FNetConnectReceive Receive;
        public ushort Cmd;
        /// <summary>
        /// Only the four-argument Create sets this; the one-argument Create leaves it untouched.
        /// </summary>
        public ushort ServerPackIndex;
        public byte[] Bytes;

        public static FNetReceiveEventParams Create(FNetConnectReceive receive) {
            var res = FEventParams.Create<FNetReceiveEventParams>();
            res.Receive = receive;
            return res;
        }

        public static FNetReceiveEventParams Create(FNetConnectReceive receive, ushort serverPackIndex, ushort cmd, byte[] bytes) {
            var res = FEventParams.Create<FNetReceiveEventParams>();
            res.Receive = receive;
            res.Cmd = cmd;
            res.Bytes = bytes;
            res.ServerPackIndex = serverPackIndex;
            return res;
        }

        /// <summary>
        /// Clears Bytes and Receive, but not Cmd or ServerPackIndex, before base.Dispose releases
        /// the instance.
        /// </summary>
        public override void Dispose() {
            Bytes = null;
            Receive = null;
            base.Dispose();
        }

        public override string ToString() {
            return $"Cmd:{Cmd}    ServerPackIndex:{ServerPackIndex}    Bytes Len:{(Bytes == null ? 0 : Bytes.Length)}";
        }
    }

    public class FNetServerEventParams : FEventParams {
        public FNetServer.ClientConnected Client;
        public ushort Cmd;
        public FBytes Bytes;

        /// <summary>
        /// As in FNetEventParams.CreateArgs, the empty Args set by Create is replaced by the
        /// caller's args.
        /// </summary>
        public static FNetServerEventParams CreateArgs(FNetServer.ClientConnected client, params object[] args) {
            var res = FEventParams.Create<FNetServerEventParams>();
            res.Client = client;
            res.Args = args;
            return res;
        }

        public static FNetServerEventParams Create(FNetServer.ClientConnected client) {
            var res = FEventParams.Create<FNetServerEventParams>();
            res.Client = client;
            return res;
        }

        public static FNetServerEventParams Create(FNetServer.ClientConnected client, ushort cmd, FBytes bytes) {
            var res = FEventParams.Create<FNetServerEventParams>();
            res.Client = client;
            res.Bytes = bytes;
            res.Cmd = cmd;
            return res;
        }

        public override string ToString() {
            // Puts the client's own ToString output in front of the command and payload length.
            return $"{Client}    Cmd:{Cmd}    Bytes Len:{(Bytes == null ? 0 : Bytes.Length)}";
        }

        public override void Dispose() {
            Client = null;
            Bytes = null;
            base.Dispose();
        }
    }
}
