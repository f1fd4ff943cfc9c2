/*
 * Loads asset bundles by manifest path, merging simultaneous requests for one path and caching
 * results with reference tracking. Asset.Load finds or creates one AssetLoader per lowercased
 * path; the loader serves from CacheDic, from Resources in dev mode, or from a bundle read from an
 * extracted copy or LZMA-decompressed into memory, after loading its dependencies through
 * Asset.Load. On completion it leaves LoaderDic, caches the result, records live holders in
 * RefObjList and calls back. AssetUncompressAll extracts every manifest bundle on a background
 * thread, sharing UncompressMap under a lock.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.SceneManagement;

using Object = UnityEngine.Object;

namespace SyvaNex.Unity
{
    /// <summary>
    /// Holds the static registries; the one scene instance exists to run the loaders' coroutines.
    /// </summary>
    public class Asset : MonoBehaviour
    {
        /// <summary>
        /// Manifest entry: dependency paths, the bundle's relative path and the hash compared with
        /// extracted copies.
        /// </summary>
        public struct BundleData
        {
            public string[] Deps;
            public string Path;
            public string Hash;
        }

        public const string EXTENSION = ".fassets";

        public static string INTERNAL_DIR;    //内置资源目录
        public static string UNCOMPRESS_DIR;  //解压后的数据目录
        public static string UPDATE_RES_DIR;  //可更新的资源目录
        internal static Asset Inst;

        //statics
        public static Dictionary<string, AssetLoader> LoaderDic = new Dictionary<string, AssetLoader>(); //资源加载器集合
        public static Dictionary<string, AssetCacheData> CacheDic = new Dictionary<string, AssetCacheData>(); //内存已缓存资源集合
        public static Dictionary<string, BundleData> RawMap = new Dictionary<string, BundleData>();         //内置资源的清单
        public static Dictionary<string, BundleData> UncompressMap = new Dictionary<string, BundleData>();   //已解压资源的清单

        /// <summary>
        /// Must run before any Load, since loaders use Inst and these folders.
        /// </summary>
        void Awake()
        {
            INTERNAL_DIR = Path.Combine(Application.streamingAssetsPath, "GameRes_Uncompress");
            UNCOMPRESS_DIR = Path.Combine(Application.persistentDataPath, "GameRes_Uncompress");
            UPDATE_RES_DIR = Path.Combine(Application.persistentDataPath, "GameRes_Update");
            Inst = this;
        }

        /// <summary>
        /// 加载资源
        /// </summary>
        /// <param name="refObj">引用对象</param>
        /// <param name="path">路径且不要包含后缀</param>
        /// <param name="call">回调</param>
        /// <param name="args">参数</param>
        public static void Load(object refObj, string path, Callback<AssetCacheData, object[]> call, params object[] args)
        {
            // The holder sets the cache lifetime: a GameObject counts as gone once destroyed, an
            // IDisposableEx once IsDisposed; null adds no reference.
            if (refObj != null && !(refObj is IDisposableEx) && !(refObj is GameObject))
            {
                Debug.LogError("reference object must type null or IDisposableEx or GameObject");
                return;
            }

            // LoaderDic and CacheDic keys are therefore lowercase; AbortAllLoad and the path
            // overload below compare the given path unchanged.
            path = path.ToLower();
            // Every Load also sweeps the cache, before the lookup, so a loader never takes an
            // entry that this sweep disposes.
            ReleaseUnusedAssets();
            AssetLoader loader;
            var data = new AssetLoaderData { Args = args, Call = call, ObjRef = refObj };
            // Requests for a path already loading join its loader. A new loader takes the request
            // before Init, since Init can deliver at once (a bad path).
            if (!LoaderDic.TryGetValue(path, out loader))
            {//加载器队列已不存在该加载器
                loader = new AssetLoader { AssetRelativePath = path, };
                LoaderDic.Add(path, loader);
                loader.DataList.Add(data);
                loader.Init();
            }
            else loader.DataList.Add(data);
        }

        /// <summary>
        /// 如果AssetCacheData不再引用且缓存时间到了进行AssetCacheData销毁并从CacheDic集合中移除 
        /// </summary>
        public static void ReleaseUnusedAssets()
        {
            // Keys are gathered first because CacheDic cannot change while it is being enumerated.
            List<string> removes = new List<string>();
            foreach (AssetCacheData cacheData in CacheDic.Values)
            {
                if (cacheData.TryDispose())
                    removes.Add(cacheData.RelativePath);
            }
            foreach (string key in removes)
            {
                CacheDic.Remove(key);
            }
        }

        /// <summary>
        /// 中止正在向AssetLoader里加载请求
        /// </summary>
        /// <param name="path"></param>
        public static bool AbortAllLoad(string path)
        {
            // Only the queued requests are dropped; the loader stays in LoaderDic, finishes,
            // caches the asset and calls nobody, while new Loads of the path still join it.
            AssetLoader loader;
            if (LoaderDic.TryGetValue(path, out loader))
            {//加载器队列存在该加载器
                loader.Abort();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 中止正在向AssetLoader里加载请求
        /// </summary>
        /// <param name="refGameObj"></param>
        /// <returns></returns>
        public static bool FindRefObjLoadingAndAbort(object refGameObj)
        {
            // Removes just the last matching request in the first loader that has one; other
            // requests from the same holder stay queued.
            if (refGameObj == null) return false;

            foreach (AssetLoader assetLoader in LoaderDic.Values)
            {
                for (int i = assetLoader.DataList.Count - 1; i >= 0; --i)
                {
                    if (assetLoader.DataList[i].ObjRef == refGameObj)
                    {
                        assetLoader.Abort(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 中止正在向AssetLoader里加载请求
        /// </summary>
        /// <param name="refGameObj"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool FindRefObjLoadingAndAbort(object refGameObj, string path)
        {
            if (refGameObj == null) return false;

            foreach (AssetLoader assetLoader in LoaderDic.Values)
            {
                // Only the loader for exactly this path is searched.
                if (assetLoader.AssetRelativePath != path) continue;
                for (int i = assetLoader.DataList.Count - 1; i >= 0; --i)
                {
                    if (assetLoader.DataList[i].ObjRef == refGameObj)
                    {
                        assetLoader.Abort(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first cached entry that refObj holds, narrowed to path when one is given.
        /// </summary>
        public static AssetCacheData FindRefObjCache(object refObj, string path)
        {
            foreach (AssetCacheData cache in CacheDic.Values)
            {
                if (cache.RefObjList.Contains(refObj) && (path.IsNullOrEmpty() || cache.RelativePath == path))
                {
                    return cache;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Cache entry for one path: loaded object, bundle, stream and the holders keeping it alive; a
    /// null RefObjList marks it disposed.
    /// </summary>
    public class AssetCacheData : IDisposableEx
    {
        /// <summary>
        /// Static grace period in Time.time seconds, counted from LastUseTime once no holders
        /// remain.
        /// </summary>
        public static float CacheTime = 1f;         //当前资源没有被引用缓存时间，过了这个时间被自动销毁
        public HashSet<object> RefObjList = new HashSet<object>();  //缓存引用的对象的集合
        internal AssetBundle Bundle; //缓存的Bundle资源
        internal Stream BundleStream; //Bundle读取的流, 卸载Bundle后关闭
        public string RelativePath; //路径
        public Object Loaded;  //缓存的资源
        public float StartTime;     //缓存加载开始时间
        public float LastUseTime;     //缓存最后使用时间

        public bool IsDisposed => RefObjList == null;

        /// <summary>
        /// Dropping the last holder removes the entry now only if CacheTime has already passed;
        /// otherwise a later sweep does.
        /// </summary>
        public virtual void RemoveRef(object go)
        {
            RefObjList.Remove(go);
            if (TryDispose()) Asset.CacheDic.Remove(RelativePath);
        }

        /// <summary>
        /// With CacheTime 1 and LastUseTime 10.0, a holder-less entry survives a sweep at 10.5 and
        /// is disposed at 11.2.
        /// </summary>
        public virtual bool TryDispose()
        {
            TrimRefList();
            if (RefObjList.Count > 0) return false;

            if (Time.time - LastUseTime > CacheTime)
            {
                Dispose();
                return true;
            }
            return false;
        }

        public virtual void TrimRefList()
        {
            RefObjList.RemoveWhere(refObj =>
            {
                // Equals(null) catches destroyed Unity objects, which compare equal to null though
                // the reference itself is not null.
                if (refObj == null || refObj.Equals(null)) return true;
                IDisposableEx disposable = refObj as IDisposableEx;
                // A holder that is another cache entry, as for dependencies, drops out once that
                // entry is disposed, which lets the dependency go too.
                if (disposable != null && disposable.IsDisposed) return true;
                return false;
            });
        }

        /// <summary>
        /// Reads a named asset from the bundle; Bundle is only set outside dev mode.
        /// </summary>
        public T Get<T>(string name) where T : Object => Bundle.LoadAsset<T>(name);

        /// <summary>
        /// The loaded object as T, or null when the load failed or the type differs.
        /// </summary>
        public T Get<T>() where T : Object => Loaded as T;

        /// <summary>
        /// Unload(true) also destroys objects loaded from the bundle; the stream is closed after it
        /// because the bundle reads from it until unloaded.
        /// </summary>
        public void Dispose()
        {
            RefObjList = null;

            if (!FUniMain.Inst.IsDev)
                Bundle.Unload(true);
            BundleStream?.Dispose();
        }
    }

    /// <summary>
    /// Serves one path from start to callbacks and exists only while that path is loading.
    /// </summary>
    public class AssetLoader
    {
        public string AssetRelativePath;  //Asset的相对路径
        public List<AssetLoaderData> DataList = new List<AssetLoaderData>();  //加载请求队列
        private AssetCacheData mAsset;     //Asset的运行时数据

        public void Init()
        {
            // A cached asset is still delivered by coroutine, so callbacks never run inside the
            // Load call.
            if (Asset.CacheDic.TryGetValue(AssetRelativePath, out mAsset))
            {//缓存里存在该资源
                Asset.Inst.StartCoroutine(LoadCacheAsset());
                return;
            }

            // A new entry is made even for paths that will fail; only LoadComplete on success adds
            // it to CacheDic.
            mAsset = new AssetCacheData { RelativePath = AssetRelativePath, };
            // Dev mode skips manifests and bundles and loads the path from Resources.
            if (FUniMain.Inst.IsDev)
            {
                Asset.Inst.StartCoroutine(LoadDebugAsset(AssetRelativePath));
                return;
            }

            Asset.BundleData bundleData;
            if (!Asset.RawMap.TryGetValue(AssetRelativePath, out bundleData))
            {//此路径无效
                ErrorPath();
                return;
            }
            if (bundleData.Deps == null || bundleData.Deps.Length == 0)
            {//此资源无依赖,直接加载
                LoadMainAsset();
                return;
            }
            //此资源有依赖，需先加载依赖对象

            FSyncCombiner combine = new FSyncCombiner();//依赖数量胜于Bundle数量
            // Each dependency gets a handle from AddAsyncHandler, passed through Load's args and
            // finished in OnLoadDepComplete; the Finish handler starts the main load.
            combine.AddEvent(FSyncCombiner.EEvent.Finish, (e) => LoadMainAsset());
            foreach (string dep in bundleData.Deps)
            {
                // A dependency is loaded like any other path, so requests for it share one loader
                // and one cache entry. mAsset references it, so it stays cached until this asset
                // is disposed.
                Asset.Load(mAsset, dep, OnLoadDepComplete, combine.AddAsyncHandler());
            }
        }

        private void OnLoadDepComplete(AssetCacheData asset, object[] args)
        {
            // Also runs for a failed dependency, since failures still call back, so the main load
            // still starts.
            args[0].T<FSyncCombiner.Key>().Finish();
        }

        private void LoadMainAsset()
        {
            // A matching extracted copy is used first; otherwise the compressed file comes from
            // the update folder if present, else the built-in folder.
            string outPath = Path.Combine(Asset.UNCOMPRESS_DIR, AssetRelativePath);
            if (IsHaveUncompressAsset())
            {//加载解压资源
                Asset.Inst.StartCoroutine(LoadUncompressAsset(outPath));
                return;
            }

            string path = Path.Combine(Asset.UPDATE_RES_DIR, AssetRelativePath);
            if (!File.Exists(path))
                path = Path.Combine(Asset.INTERNAL_DIR, AssetRelativePath);
            Asset.Inst.StartCoroutine(LoadCompressAsset(path, outPath));
        }

        private bool IsHaveUncompressAsset()
        {
            Asset.BundleData existsData;
            lock (Asset.UncompressMap)
                if (!Asset.UncompressMap.TryGetValue(AssetRelativePath, out existsData)) return false;
            // The RawMap lookup cannot miss: Init reaches LoadMainAsset only after finding the
            // path there.
            if (Asset.RawMap[AssetRelativePath].Hash != existsData.Hash) return false;//或者本地版本比清单旧
            return true;
        }

        /// <summary>
        /// Waits one frame, refreshes LastUseTime so the entry is not swept at once, then serves
        /// every queued request, including ones added during the wait.
        /// </summary>
        private IEnumerator LoadCacheAsset()
        {
            yield return 0;
            mAsset.LastUseTime = Time.time;
            // Removed before the callbacks, so a Load of this path from inside one starts a new
            // loader and finds the cached entry.
            Asset.LoaderDic.Remove(AssetRelativePath);//移除加载器
            foreach (AssetLoaderData data in DataList)
            {
                if (data.ObjRef != null)
                    mAsset.RefObjList.Add(data.ObjRef);
                // Each callback is caught on its own, so one throwing handler does not stop later
                // requests being served.
                try
                {
                    if (data.Call != null)
                        data.Call(mAsset, data.Args);
                }
                catch (Exception err)
                {
                    Debug.LogError("Load Asset Handle Error : " + err.ToString());
                }
            }
        }

        private IEnumerator LoadDebugAsset(string path)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.0f, 0.5f));//随机等待时间，仿异步加载

            // Resources paths carry no extension, matching what Paths.Get returns in dev mode.
            ResourceRequest req = Resources.LoadAsync(path);
            yield return req;
            if (req.asset == null) ErrorPath();
            else LoadComplete(req.asset);
        }

        /// <summary>
        /// Decompresses the whole bundle into memory, loads it from there, then writes the same
        /// bytes to outPath so later loads use the extracted copy.
        /// </summary>
        private IEnumerator LoadCompressAsset(string path, string outPath)
        {
            // The bundle reads from its stream until it is unloaded, so the cache entry closes it.
            MemoryStream ms = new MemoryStream();
            mAsset.BundleStream = ms;
            using (Task task = FCompress.UncompressLZMAAsync(path, ms))
            {
                while (!task.IsCompleted) yield return 0;
                // A missing or broken file loads nothing and is not recorded as extracted.
                if (task.IsFaulted)
                {
                    ErrorPath();
                    yield break;
                }
            }

            var req = AssetBundle.LoadFromStreamAsync(ms);
            yield return req;//解压用的是Task属于多线程，所以此处加载要在解压后
            // Callbacks run before the disk write starts, so requests do not wait for it.
            LoadComplete(req.assetBundle);
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            using (FileStream fs = File.Open(outPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                // Setting the length cuts off any longer leftover file that OpenOrCreate opened.
                fs.SetLength(ms.Length);
                fs.Seek(0, SeekOrigin.Begin);
                using (Task task = fs.WriteAsync(ms.ToArray(), 0, (int)ms.Length))
                {
                    while (!task.IsCompleted) yield return 0;
                }
                // Recorded only once the write task has completed, so an unfinished file is not
                // listed as extracted.
                lock (Asset.UncompressMap) Asset.UncompressMap[AssetRelativePath] = Asset.RawMap[AssetRelativePath];
            }
        }

        private IEnumerator LoadUncompressAsset(string path)
        {
            FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var req = AssetBundle.LoadFromStreamAsync(fs);
            yield return req;
            // The bundle reads from fs until it is unloaded, so the cache entry closes it.
            if (req.assetBundle != null) mAsset.BundleStream = fs;
            else fs.Dispose();
            LoadComplete(req.assetBundle);
        }

        /// <summary>
        /// A failure still goes through LoadComplete, so callbacks run with an entry whose Loaded
        /// is null and the loader is removed, letting a later Load retry.
        /// </summary>
        private void ErrorPath()
        {
            Debug.LogError("Load Path Error : " + AssetRelativePath);
            LoadComplete(null);
        }

        private void LoadComplete(Object ab)
        {
            if (ab != null)
            {//创建并加入缓存
                if (FUniMain.Inst.IsDev)
                    mAsset.Loaded = ab;
                else
                {
                    mAsset.Bundle = ab.T<AssetBundle>();
                    // The main asset is the one named like the bundle; Loaded keeps it.
                    mAsset.Loaded = mAsset.Bundle.LoadAsset(ab.name);
                }
                Asset.CacheDic.Add(AssetRelativePath, mAsset);
            }

            Asset.LoaderDic.Remove(AssetRelativePath);//移除加载器
            // Both times are set on every load, including failed, uncached entries.
            mAsset.LastUseTime = mAsset.StartTime = Time.time;
            foreach (AssetLoaderData data in DataList)
            {//处理加载对象
                // Requests whose holder died while loading get no callback and add no reference,
                // so they do not keep the asset alive.
                if (data.ObjRef is GameObject && data.ObjRef.T<GameObject>() == null 
                    || data.ObjRef is IDisposableEx && data.ObjRef.T<IDisposableEx>().IsDisposed)
                {//加载的资源引用放弃了，则不需要加载该资源
                    continue;
                }

                // On failure no references are recorded, though callbacks still run.
                if (ab != null && data.ObjRef != null)
                    mAsset.RefObjList.Add(data.ObjRef);

                try
                {
                    if (data.Call != null)
                        data.Call(mAsset, data.Args);
                }
                catch (Exception err)
                {
                    Debug.LogError("Load Asset Handle Error : " + err.ToString());
                }
            }
        }

        /// <summary>
        /// Removes only the newest queued request from refObj.
        /// </summary>
        public void FindRefObjAndAbort(object refObj)
        {
            for (int i = DataList.Count - 1; i >= 0; --i)
            {
                if (DataList[i].ObjRef == refObj)
                {
                    DataList.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// dataIndex must be a current DataList index.
        /// </summary>
        public void Abort(int dataIndex) => DataList.RemoveAt(dataIndex);

        public void Abort() => DataList.Clear();
    }

    /// <summary>
    /// Payload with the fraction done before an item and that item's input path; Dispose clears
    /// both before the base Dispose.
    /// </summary>
    public class AssetUncompressAllEventParams : FEventParams
    {
        public float Prog;
        public string Path;

        public static AssetUncompressAllEventParams Create(float prog, string path)
        {
            AssetUncompressAllEventParams e = Create<AssetUncompressAllEventParams>();
            e.Prog = prog;
            e.Path = path;
            return e;
        }

        public override void Dispose()
        {
            Prog = 0;
            Path = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// 资源解压事件处理
    /// 注意：不是销毁后的资源解压
    /// 加载解压资源是游戏初始化版本更新后的的事件
    /// </summary>
    public class AssetUncompressAll : FEvent
    {
        public enum EEvent
        {
            Progress,
            Complete
        }

        private Thread mThread;
        /// <summary>
        /// Set by Stop, possibly from another thread, and read by the worker before each item.
        /// </summary>
        private bool mIsStop = false;
        public float Prog;

        protected override void EventHandlerError(Exception error)
        {
            Debug.LogError(error);
        }

        /// <summary>
        /// Picks the source in the same order as LoadMainAsset: update folder, then built-in.
        /// </summary>
        private void UncompressItem(string path)
        {
            string outPath = Path.Combine(Asset.UNCOMPRESS_DIR, path);
            string inPath = Path.Combine(Asset.UPDATE_RES_DIR, path);
            if (!File.Exists(inPath))
                inPath = Path.Combine(Asset.INTERNAL_DIR, path);
            FCompress.UncompressLZMA(inPath, outPath);
            DispatchEvent(EEvent.Progress, AssetUncompressAllEventParams.Create(Prog, inPath));
        }

        private void UncompressAll()
        {
            // count grows only for extracted items while max is every entry: with 10 entries and 4
            // skipped, the last extracted item reports 5/10 = 0.5.
            int count = 0;
            int max = Asset.RawMap.Count;

            foreach (Asset.BundleData item in Asset.RawMap.Values)
            {
                if (mIsStop)
                {//终止解压
                    break;
                }

                // Items already extracted with the same hash are skipped. The map is shared with
                // the loaders on the main thread.
                lock (Asset.UncompressMap)
                {
                    if (Asset.UncompressMap.ContainsKey(item.Path) && Asset.UncompressMap[item.Path].Hash == item.Hash)
                    {//Hash相同
                        continue;
                    }
                }

                Prog = (float)count / max;
                UncompressItem(item.Path);
                // Each item is recorded right after extraction, so a stopped run keeps what it
                // finished for the next run.
                lock (Asset.UncompressMap) Asset.UncompressMap[item.Path] = item;
                ++count;
            }

            // Called from the worker itself, this clears mThread so Run works again; Complete
            // follows whether the loop finished or was stopped.
            Stop();
            DispatchEvent(EEvent.Complete);
        }

        public void Run()
        {
            // One run at a time: Run throws until Stop or the run's end clears mThread.
            if (mThread != null)
                throw new Exception("Already Uncompress Assets");
            mIsStop = false;
            // A background thread does not keep the process alive on exit.
            mThread = new Thread(UncompressAll)
            {
                IsBackground = true,
            };
            mThread.Start();
        }

        /// <summary>
        /// The worker sees the flag only between items, so the item being extracted still finishes.
        /// </summary>
        public void Stop()
        {
            if (mThread != null)
            {
                if (mThread.IsAlive)
                    mIsStop = true;
                mThread = null;
            }
        }
    }
}
