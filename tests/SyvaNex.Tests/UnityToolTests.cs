/*
 * Exercises the framework's tool components on the scene UnityTestBase prepares, with time driven
 * by Frames and pointer and text input by Host. The log test changes RecordLog's static level and
 * size cap, runs Init, writes, SendTo and Dispose against files in the test directory and a local
 * HTTP listener, and restores both settings in finally. The other tests each build one component,
 * call its handlers or properties directly and check the numbers it yields. DebugTarget is in the
 * global namespace so the console can reach it by its bare type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SyvaNex.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The console takes "Type.Member arg" with the type name before the first '.'.
/// </summary>
public static class DebugTarget
{
    public static int Value;
    public static string Said;
    /// <summary>
    /// Called by the console line "DebugTarget.Say hi", so a method receives the rest of the line
    /// as its string argument.
    /// </summary>
    public static void Say(string words) => Said = words;
}

namespace SyvaNex.Tests
{
    /// <summary>
    /// Keys and values go straight into the serialized arrays: a key with spaces and capitals, an
    /// empty key with an empty value, and a lower-case duplicate. The test expects "SWORD" to find
    /// "first" rather than the later "sword", and " sword" with its leading space to find nothing.
    /// </summary>
    public class Dict : UnityDictionary
    {
        public Dict()
        {
            UKeys = new[] { " Sword ", "", "sword" };
            UValues = new[] { new DicValue { Str = "first" }, new DicValue(), new DicValue { Str = "second" } };
        }
    }

    public class UnityToolTests : UnityTestBase
    {
        [Fact]
        public void LogFilesRecordFilterCapAndUpload()
        {
            string logDir = Path.Combine(Dir, "logs");
            Directory.CreateDirectory(logDir);
            // With a cap of two, Init is expected to delete old.FLogMsg and keep new.FLogMsg. The
            // 1.1 second pause gives the two files different write times even on file systems that
            // store times to the second.
            RecordLog.MaxLogCount = 2;
            File.WriteAllText(Path.Combine(logDir, "old.FLogMsg"), "old");
            Thread.Sleep(1100);
            File.WriteAllText(Path.Combine(logDir, "new.FLogMsg"), "new");
            RecordLog.LogLevel = RecordLog.ELogLevel.Msg | RecordLog.ELogLevel.Error;
            try
            {
                RecordLog.Init(logDir);
                Assert.False(File.Exists(Path.Combine(logDir, "old.FLogMsg")));
                Assert.True(File.Exists(Path.Combine(logDir, "new.FLogMsg")));

                // This goes through Unity's own log call, and the test expects it among the
                // uploads, so Init must route Unity's messages into the files.
                Debug.LogError("from unity");
                // A small cap for the message file: its oldest entries give way to the newest.
                RecordLog.MaxSingleFileSize = 20000;
                RecordLog.OverwritingBufferSize = 1000;
                RecordLog.Write(RecordLog.ELogLevel.Warn, "filtered");
                // The 500 lines are written as two-byte characters and outgrow the 20000-byte cap,
                // so the test expects entry 0 to be dropped and entry 499 to be last.
                for (int i = 0; i < 500; i++) RecordLog.Write(RecordLog.ELogLevel.Msg, "entry", i);

                var received = new List<string>();
                var listener = new HttpListener();
                int port = TestUtil.FreePort();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var serve = new Thread(() =>
                {
                    // The thread answers exactly four requests, the number of files SendTo is
                    // expected to post with these settings.
                    for (int i = 0; i < 4; i++)
                    {
                        var ctx = listener.GetContext();
                        var body = new MemoryStream();
                        ctx.Request.InputStream.CopyTo(body);
                        received.Add(FilePart(body.ToArray()));
                        ctx.Response.Close();
                    }
                });
                serve.Start();
                RecordLog.SendTo($"http://127.0.0.1:{port}/");
                serve.Join(5000);
                listener.Stop();

                Assert.Equal(4, received.Count);
                Assert.Contains(received, body => body.Contains("from unity"));
                var msg = received.Single(body => body.Contains("entry"));
                Assert.Contains("entry 499 \n", msg);
                Assert.DoesNotContain("entry 0 ", msg);
                Assert.DoesNotContain(received, body => body.Contains("filtered"));

                // The Msg files are the one Init created and the older new.FLogMsg, so excluding
                // new.FLogMsg leaves the live file.
                var msgFile = RecordLog.CollectionLogFiles(RecordLog.ELogLevel.Msg).Single(f => !f.EndsWith("new.FLogMsg"));
                RecordLog.Dispose();
                var bytes = File.ReadAllBytes(msgFile);
                Assert.InRange(bytes.Length, 19000, 20000);
                Assert.EndsWith("entry 499 \n", Encoding.Unicode.GetString(bytes));

                RecordLog.Init(logDir);
                // After a fresh Init, ClearUp is expected to leave three files, each emptied to
                // zero bytes rather than deleted.
                RecordLog.ClearUp();
                Assert.Equal(3, Directory.GetFiles(logDir).Length);
                Assert.All(Directory.GetFiles(logDir), f => Assert.Equal(0, new FileInfo(f).Length));

                // After a second Init a message is written once; writes come from several threads.
                RecordLog.MaxSingleFileSize = 30 * 1024 * 1024;
                // A single "once" in the file shows that the second Init did not hook Unity's log
                // a second time.
                Debug.Log("once");
                // A thousand writes from pool threads must give a thousand whole lines, each
                // ending "] par N \n".
                System.Threading.Tasks.Parallel.For(0, 1000, i => RecordLog.Write(RecordLog.ELogLevel.Msg, "par", i));
                RecordLog.Dispose();
                Debug.Log("after dispose");
                var text = Encoding.Unicode.GetString(File.ReadAllBytes(msgFile));
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "once"));
                Assert.Equal(1000, System.Text.RegularExpressions.Regex.Matches(text, @"\] par \d+ \n").Count);
            }
            finally
            {
                RecordLog.LogLevel = RecordLog.ELogLevel.None;
                RecordLog.MaxSingleFileSize = 30 * 1024 * 1024;
            }
        }

        /// <summary>
        /// The file inside the multipart body that WebClient.UploadFile posts.
        /// </summary>
        static string FilePart(byte[] body)
        {
            // ISO-8859-1 maps each byte to one character, so string indexes equal byte offsets.
            // The first blank line ends the part headers and the last "\r\n--" starts the closing
            // boundary. With 150 bytes of headers, start is 154, and the bytes between are decoded
            // as UTF-16, the encoding of the log files.
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            int start = text.IndexOf("\r\n\r\n") + 4, end = text.LastIndexOf("\r\n--");
            return Encoding.Unicode.GetString(body, start, end - start);
        }

        [Fact]
        public void DebugWindowGestureAndCommands()
        {
            var window = new GameObject("debug").AddComponent<DebugWindow>();
            Assert.Same(window, DebugWindow.Inst);
            // The opening gesture is a press near the lower-left corner, where screen y is
            // smallest, then a release near the upper-right corner, each followed by one frame.
            Host.Mouse(new Vector3(10, 10), true);
            Frames(1);
            Host.Mouse(new Vector3(Screen.width - 10, Screen.height - 10), false);
            Frames(1);
            Assert.True(window.IsShow);

            Host.TypeText("DebugTarget.Say hi");
            Host.ClickButton("Submit");
            Frames(1);
            Assert.Equal("hi", DebugTarget.Said);
            Assert.False(window.IsShow);

            window.IsShow = true;
            Host.TypeText("DebugTarget.Value 7");
            Host.ClickButton("Submit");
            Frames(1);
            Assert.Equal(7, DebugTarget.Value);

            string other = null;
            // A line that reaches no type member, such as "spawn boss", is handed whole to
            // DebugCmdCallback.
            DebugWindow.DebugCmdCallback = text => other = text;
            window.IsShow = true;
            Host.TypeText("spawn boss");
            Host.ClickButton("Submit");
            Frames(1);
            Assert.Equal("spawn boss", other);

            // A press that does not start in the lower-left corner does nothing.
            window.IsShow = false;
            Host.Mouse(new Vector3(Screen.width / 2, 10), true);
            Frames(1);
            Host.Mouse(new Vector3(Screen.width - 10, Screen.height - 10), false);
            Frames(1);
            Assert.False(window.IsShow);
        }

        [Fact]
        public void ButtonsAndImagesPassPointerEventsOn()
        {
            var calls = new List<string>();
            var button = new GameObject("btn").AddComponent<FUIButton>();
            button.onClick = b => calls.Add("click");
            button.onMouseDown = b => calls.Add("down");
            button.onMouseUp = b => calls.Add("up");
            ((Button)button).onClick.AddListener(() => calls.Add("unity"));
            FUIButton.GlobalOnClick = b => calls.Add("global");
            var data = new PointerEventData();
            // The expected order puts the Button listener before the FUIButton delegate, with the
            // global hook last.
            button.OnPointerDown(data);
            button.OnPointerUp(data);
            button.OnPointerClick(data);
            FUIButton.GlobalOnClick = null;

            var image = new GameObject("img").AddComponent<FUIImage>();
            image.onClick = i => calls.Add("image");
            image.OnPointerClick(data);
            Assert.Equal(new[] { "down", "up", "unity", "click", "global", "image" }, calls);

            var dict = new GameObject("dict").AddComponent<Dict>();
            Assert.Equal("first", dict.GetStr("SWORD"));
            Assert.Null(dict.Get(" sword"));
        }

        [Fact]
        public void DragStaysWithinItsLimits()
        {
            var go = new GameObject("drag");
            go.AddComponent<RectTransform>();
            var drag = go.AddComponent<FUIDrag>();
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = new Vector2(1, 1);
            // Offsets from the starting position are kept to length 10 and x to the range -100 to
            // 5, and DragEndResetPos returns the rect to its start when the drag ends.
            drag.LimitDistance = 10;
            drag.LimitLeftRight = new Vector2(-100, 5);
            drag.DragEndResetPos = true;
            var moves = new List<Vector2>();
            drag.OnDragMove = (d, delta, pos) => moves.Add(delta);

            drag.OnBeginDrag(new PointerEventData());
            drag.OnDrag(new PointerEventData { delta = new Vector2(-30, 40) });
            // The delta (-30, 40) has length 50, so it is scaled to (-6, 8), moving (1, 1) to (-5,
            // 9).
            Assert.Equal(new Vector2(-5, 9), rect.anchoredPosition);
            drag.OnDrag(new PointerEventData { delta = new Vector2(20, 0) });
            // A push to the right would carry x past 5, so x stays at the upper bound.
            Assert.Equal(5, rect.anchoredPosition.x, 3);
            drag.OnDrag(new PointerEventData());
            Assert.Equal(new[] { new Vector2(-30, 40), new Vector2(20, 0) }, moves);
            drag.OnEndDrag(new PointerEventData());
            Assert.Equal(new Vector2(1, 1), rect.anchoredPosition);
        }

        [Fact]
        public void ProgressShowsTextAndTweensTheBar()
        {
            var go = new GameObject("progress");
            var bar = new GameObject("bar").AddComponent<FUIImage>();
            bar.rectTransform.sizeDelta = new Vector2(200, 20);
            var progress = go.AddComponent<FUIProgress>();
            progress.UI_Foreground = bar;
            progress.UI_Text = new GameObject("text").AddComponent<FUIText>();
            Frames(1);
            Assert.Equal("0/100", progress.UI_Text.text);
            Assert.Equal(new Vector2(0, 20), bar.rectTransform.sizeDelta);

            // $CurV and $MaxV become the values and $% becomes the percentage to two places, with
            // the last % kept as text: 100 of 300 gives 33.33%.
            progress.TextTemplete = "$CurV of $MaxV = $%%";
            progress.MaxValue = 300;
            progress.CurValue = 100;
            Assert.Equal("100 of 300 = 33.33%", progress.UI_Text.text);
            Frames(3, 0.1f);
            // The bar tweens toward 200 × 100 / 300 = 66.67: after 0.3 s it is between 1 and 66
            // wide, and after 0.8 s it has arrived.
            Assert.InRange(bar.rectTransform.sizeDelta.x, 1, 66);
            Frames(5, 0.1f);
            Assert.Equal(200f / 3, bar.rectTransform.sizeDelta.x, 3);
            progress.CurValue = 500;
            Assert.Equal(300, progress.CurValue);
        }

        [Fact]
        public void FlipMirrorsATexture()
        {
            var red = new Color(1, 0, 0);
            var texture = new Texture2D(2, 1);
            texture.SetPixels(0, 0, 1, 1, new[] { red });
            var flipped = new GameObject("flip").AddComponent<FUIImageFlip>().Flip(texture);
            // Only the left pixel of the 2×1 texture is red. After the horizontal flip, red is on
            // the right and the unpainted pixel, equal to new Color(), is on the left.
            Assert.Equal(new[] { new Color(), red }, flipped.GetPixels(0, 0, 2, 1));
        }
    }
}
