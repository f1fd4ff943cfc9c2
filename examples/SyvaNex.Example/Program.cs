using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SyvaNex;
using SyvaNex.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace SyvaNex.Example
{
    public enum EModule { Hello }

    public class HelloWindow : BaseMainWindow
    {
        [ViewBindComponent(ParentPath = "")]
        public Text UI_Title;
    }

    /// <summary>
    /// Plays the host's part on the Unity stand-in (stubs/UnityEngine): a UI root, FUniMain in dev
    /// mode, one module whose main window opens, then the core's network exchange driven by
    /// FUniMain's Update, and a config table written and read back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SyvaNexExample");
            Application.streamingAssetsPath = Path.Combine(dir, "StreamingAssets");
            Application.persistentDataPath = Path.Combine(dir, "Persistent");

            var uiRoot = new GameObject("UIRoot");
            uiRoot.AddComponent<CanvasGroup>();
            var main = new GameObject("Main").AddComponent<FUniMain>();
            main.IsDev = true;
            main.UIRoot = uiRoot.AddComponent<Canvas>();
            ViewDepthGroup.GeneralDepthLayers(uiRoot.transform, LayerMask.NameToLayer("UI"));

            // The window's layout, as Resources would hold it: a CanvasGroup root with a Title text.
            var layout = new GameObject("HelloWindow");
            layout.AddComponent<CanvasGroup>();
            var title = new GameObject("Title");
            title.AddComponent<Text>().text = "Hello from the layout";
            title.transform.SetParent(layout.transform, false);
            Host.AddResource("ModuleViews/HelloWindow/HelloWindow", layout);

            bool begun = false;
            foreach (BaseView.EEvent e in Enum.GetValues(typeof(BaseView.EEvent)))
            {
                var name = e;
                // Each handler casts its args to FUIEventParamsDef, so a view event raised with
                // another args type would throw InvalidCastException inside the handler.
                GlobalEvent.Add(e, args => Console.WriteLine($"view event: {name} ({((FUIEventParamsDef)args).View.GetType().Name})"));
            }
            // A second handler on the same event ends the wait loop below.
            GlobalEvent.Add(BaseView.EEvent.ViewBeginFinish, args => begun = true);

            ModuleMng.RegisterAndShow(EModule.Hello, null, typeof(HelloWindow), null);
            // At most 100 frames of 0.05 s, which is five seconds of game time; the loop ends
            // either way, and the next lines run whether or not the event came.
            for (int i = 0; i < 100 && !begun; i++) Host.Frame(0.05f);
            var window = ModuleMng.GetModuleShowingView<HelloWindow>(EModule.Hello);
            Console.WriteLine($"window title: {window.UI_Title.text}");

            RunNetwork();
            RunConfig(Path.Combine(dir, "config"));
        }

        static void RunNetwork()
        {
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new FNetServer();
            server.AddEvent(FNetServer.EEvent.ReceiveData, e =>
            {
                var args = (FNetServerEventParams)e;
                Console.WriteLine($"server received cmd {args.Cmd}: {args.Bytes.ReadStr()}");
                var reply = new FBytes();
                reply.Write("welcome");
                // The reply goes to the sender's client id, under the same cmd it arrived with.
                server.Send(args.Client.Id, args.Cmd, reply);
            });
            server.Startup("127.0.0.1", port, 10);

            string answer = null;
            var net = FNetMng.Create("127.0.0.1", port);
            net.AddEvent(FNetConnect.EEvent.ConnectSuccess, e =>
            {
                Console.WriteLine("client connected");
                var bytes = new FBytes();
                bytes.Write("hello server");
                net.Send(100, bytes, 0);
            });
            net.AddEvent(FNetConnect.EEvent.ReceiveData, e => answer = ((FNetEventParams)e).Bytes.ReadStr());

            // FUniMain's Update drives FNetMng.Update every frame.
            for (int i = 0; i < 200 && answer == null; i++)
            {
                Host.Frame(0.02f);
                Thread.Sleep(10);
            }
            Console.WriteLine($"client received: {answer}");
            FNetMng.Clear();
            server.Disconnect();
        }

        static void RunConfig(string path)
        {
            // Creates the temp folder that holds the config path before Cfg is pointed at it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Cfg.Reinit(path);
            Cfg.WriteCfgFieldCount(1, 2);
            Cfg.Write(1, 1001, 1, "Sword");
            Cfg.WriteFlush();
            Console.WriteLine($"config 1, row 1001, field 1: {Cfg.Get<string>(1, 1, 1001)}");
            Cfg.Dispose();
        }
    }
}
