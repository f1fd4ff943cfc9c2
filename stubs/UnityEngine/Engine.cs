// Stand-in for Unity (not the engine): clocks, application folders, logging, screen, input, IMGUI,
// Resources, asset bundles, textures, canvases and the attributes 002_SyvaNex uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        /// <summary>
        /// Host.Frame sets this to the raw frame step, not scaled by timeScale as Unity's deltaTime
        /// is.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceivedThreaded;
        /// <summary>
        /// Both folders are settable and default under the program's base directory; in Unity they
        /// are read-only and set by the platform.
        /// </summary>
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PersistentData");

        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Log(message, LogType.Log);
        public static void LogWarning(object message) => Log(message, LogType.Warning);
        public static void LogError(object message) => Log(message, LogType.Error);

        internal static void Log(object message, LogType type)
        {
            Console.WriteLine($"[{type}] {message}");
            Application.Log(message?.ToString(), new System.Diagnostics.StackTrace(2).ToString(), type);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1280 by 720 that any code may set; Unity's Screen.width and height are read-only
        /// and report the real display.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class LayerMask
    {
        static readonly string[] mBuiltIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(mBuiltIn, layerName);
    }

    /// <summary>
    /// Set by the host through Host.Mouse; a press or release lasts one frame.
    /// </summary>
    public static class Input
    {
        public static Vector3 mousePosition { get; internal set; }
        /// <summary>
        /// Only button 0 is modelled: any other button never reports a press or release, unlike
        /// Unity.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && Host.MouseDown;
        public static bool GetMouseButtonUp(int button) => button == 0 && Host.MouseUp;
    }

    public sealed class GUILayoutOption
    {
        internal string Name;
        internal float Value;
    }

    /// <summary>
    /// Draws nothing; the host types into text fields and clicks buttons by label through Host.
    /// </summary>
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption { Name = "Width", Value = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { Name = "Height", Value = height };

        public static string TextField(string text, params GUILayoutOption[] options) => Host.TypedText ?? text;

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            if (Host.ClickedButton != text) return false;
            Host.ClickedButton = null;
            return true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class WaitForSecondsRealtime
    {
        internal float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>
        /// Finds what the host registered under path, ignoring case; nothing found gives a
        /// request whose asset is null.
        /// </summary>
        public static ResourceRequest LoadAsync(string path)
        {
            Host.ResourceObjs.TryGetValue(path, out var obj);
            // The request is done as soon as it is made, whereas in Unity an asynchronous load may
            // finish frames later.
            return new ResourceRequest { asset = obj, isDone = true };
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    /// <summary>
    /// The stand-in's bundle format: the bundle's name, then the names of its assets (UTF-8
    /// strings with a length prefix). Each asset resolves to the object the host registered under
    /// its name through Host.AddBundleAsset.
    /// </summary>
    public class AssetBundle : Object
    {
        List<string> mAssetNames = new List<string>();

        public static byte[] ToBytes(string bundleName, params string[] assetNames)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                writer.Write(bundleName);
                writer.Write(assetNames.Length);
                foreach (var assetName in assetNames) writer.Write(assetName);
                writer.Flush();
                return ms.ToArray();
            }
        }

        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream)
        {
            var bundle = new AssetBundle();
            stream.Position = 0;
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                bundle.name = reader.ReadString();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++) bundle.mAssetNames.Add(reader.ReadString());
            }
            return new AssetBundleCreateRequest { assetBundle = bundle, isDone = true };
        }

        public bool Contains(string name) => mAssetNames.Contains(name);

        public Object LoadAsset(string name) =>
            Contains(name) && Host.BundleAssets.TryGetValue(name, out var obj) ? obj : null;

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name) as T;

        /// <summary>
        /// The bundle is gone afterwards and compares equal to null.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => mDestroyed = true;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] mPixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            mPixels = new Color[width * height];
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var colors = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    colors[j * blockWidth + i] = mPixels[(y + j) * width + x + i];
            return colors;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    mPixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }

        /// <summary>
        /// Nothing to upload without a GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        /// <summary>
        /// Only blocksRaycasts is modelled; Unity's CanvasGroup also has alpha, interactable and
        /// ignoreParentGroups.
        /// </summary>
        public bool blocksRaycasts = true;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        event Action mCalls;
        public void AddListener(Action call) => mCalls += call;
        public void Invoke() => mCalls?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public string url;
    }
}
