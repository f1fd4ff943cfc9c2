/*
 * Drives Asset and its helpers through the test host: assets are registered with Host.AddResource
 * or Host.AddBundleAsset, Asset.Load asks for them, and time moves by stepping frames with Frames
 * and FramesUntil. The first class covers loads from Resources: shared loaders, the cache keyed by
 * lower-cased path, failed paths and aborts. The second class writes LZMA-compressed bundle files
 * plus RawMap entries. It checks dependency loading, extraction to UNCOMPRESS_DIR, release after
 * CacheTime and the bulk extraction done by AssetUncompressAll. Callbacks receive the
 * AssetCacheData and any extra arguments given to Load.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyvaNex.Unity;
using UnityEngine;
using Xunit;

namespace SyvaNex.Tests
{
    public class DevAssetTests : UnityTestBase
    {
        [Fact]
        public void ResourcesLoadsSharedCachedAndBadPaths()
        {
            var prefab = Layout("Box");
            Host.AddResource("ModelRes/Box", prefab);
            var owner = new GameObject("owner");
            var results = new List<object>();
            Asset.Load(owner, "ModelRes/Box", (cache, args) => results.Add(cache.Loaded));
            // The path differs in case and has no owner, yet it joins the loader started above:
            // LoaderDic holds one entry, and the extra argument comes back as args[0].
            Asset.Load(null, "modelres/box", (cache, args) => results.Add(args[0]), "second");
            Assert.Single(Asset.LoaderDic);
            Assert.True(FramesUntil(() => results.Count == 2));
            Assert.Same(prefab, results[0]);
            Assert.Equal("second", results[1]);

            // Cache keys are the lower-cased path, so "ModelRes/Box" is stored as "modelres/box".
            // FindRefObjCache finds the entry through the owner that loaded it and gives null for
            // a path that owner never loaded.
            var cached = Asset.CacheDic["modelres/box"];
            Assert.Same(cached, Asset.FindRefObjCache(owner, "modelres/box"));
            Assert.Null(Asset.FindRefObjCache(owner, "other"));
            AssetCacheData again = null;
            // A path already in the cache calls back within one frame with the very same
            // AssetCacheData instance.
            Asset.Load(owner, "ModelRes/Box", (cache, args) => again = cache);
            Frames(1);
            Assert.Same(cached, again);

            AssetCacheData bad = null;
            // A path with no registered resource still calls back, with Loaded null, and leaves
            // nothing in CacheDic.
            Asset.Load(null, "ModelRes/None", (cache, args) => bad = cache);
            Assert.True(FramesUntil(() => bad != null));
            Assert.Null(bad.Loaded);
            Assert.False(Asset.CacheDic.ContainsKey("modelres/none"));

            bool called = false;
            var other = new GameObject("other");
            Host.AddResource("ModelRes/Cone", prefab);
            // Both loads are stopped before any frame runs, one by owner and path, the other by
            // path alone. Each abort returns true, even for Ball, which has no resource. After
            // twenty frames of 0.05 neither callback has fired.
            Asset.Load(other, "ModelRes/Cone", (cache, args) => called = true);
            Asset.Load(other, "ModelRes/Ball", (cache, args) => called = true);
            Assert.True(Asset.FindRefObjLoadingAndAbort(other, "modelres/cone"));
            Assert.True(Asset.AbortAllLoad("modelres/ball"));
            Frames(20, 0.05f);
            Assert.False(called);
        }

        [Fact]
        public void RawImageLoadsItsTextureThenCallsBack()
        {
            var texture = new Texture2D(2, 2);
            Host.AddResource("Images/icon", texture);
            var image = new GameObject("img").AddComponent<FUIRawImage>();
            object arg = null;
            // The texture is looked up under "Images/" plus the given name, as the registration
            // above shows. The extra argument "done" comes back as the callback's second
            // parameter.
            image.Load("icon", (img, a) => arg = a, "done");
            Assert.True(FramesUntil(() => arg != null));
            Assert.Same(texture, image.texture);
            Assert.Equal("done", arg);
        }
    }

    public class BundleAssetTests : UnityTestBase
    {
        public BundleAssetTests() : base(false) { }

        /// <summary>
        /// Writes the LZMA-compressed bytes built by AssetBundle.ToBytes to INTERNAL_DIR/path and
        /// lists the bundle in RawMap with its hash and dependency paths.
        /// </summary>
        void AddBundle(string path, string hash, params string[] deps)
        {
            string name = Path.GetFileName(path);
            string file = Path.Combine(Asset.INTERNAL_DIR, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, FCompress.CompressLZMA(AssetBundle.ToBytes(name, name)));
            Asset.RawMap[path] = new Asset.BundleData { Path = path, Hash = hash, Deps = deps };
        }

        [Fact]
        public void BundleWithADependencyLoadsCachesAndReleases()
        {
            var main = Layout("main");
            Host.AddBundleAsset("main", main);
            Host.AddBundleAsset("side", Layout("side"));
            Host.AddBundleAsset("dep", new Texture2D(1, 1));
            AddBundle("ui/dep", "h1");
            AddBundle("ui/main", "h2", "ui/dep");
            AddBundle("ui/side", "h3", "ui/dep");

            // Two assets that share a dependency, in one frame, on a fresh install; a bad path
            // calls back at once with nothing loaded.
            var owner = new GameObject("owner");
            var sideOwner = new GameObject("sideOwner");
            AssetCacheData loaded = null, side = null, bad = null;
            Asset.Load(owner, "ui/main", (cache, args) => loaded = cache);
            Asset.Load(sideOwner, "ui/side", (cache, args) => side = cache);
            // Unlike the Resources case, a path missing from RawMap calls back synchronously,
            // before any frame is stepped, as the next two asserts check.
            Asset.Load(null, "ui/none", (cache, args) => bad = cache);
            Assert.NotNull(bad);
            Assert.Null(bad.Loaded);
            // Three extractions are expected: main, side and their shared dependency, which is
            // extracted only once.
            Assert.True(FramesUntil(() => loaded != null && side != null && Asset.UncompressMap.Count == 3));
            Assert.Same(main, loaded.Loaded);
            Assert.NotNull(Asset.CacheDic["ui/dep"].Get<Texture2D>());
            // The dependency holds two references, one for each of the two bundles loaded on top
            // of it.
            Assert.Equal(2, Asset.CacheDic["ui/dep"].RefObjList.Count);
            Assert.True(File.Exists(Path.Combine(Asset.UNCOMPRESS_DIR, "ui/main")));

            AssetCacheData again = null;
            Asset.Load(owner, "ui/main", (cache, args) => again = cache);
            Frames(1);
            Assert.Same(loaded, again);

            // Unreferenced entries stay until CacheTime has passed, then their bundles unload.
            Object.Destroy(owner);
            // Destroy takes effect at the end of a frame, so one frame is stepped before the
            // release pass. The entry then survives because CacheTime has not yet elapsed.
            Frames(1);
            Asset.ReleaseUnusedAssets();
            Assert.True(Asset.CacheDic.ContainsKey("ui/main"));
            Assert.False(loaded.IsDisposed);
            // Advances one frame by CacheTime + 0.1 so the unreferenced entry is old enough to be
            // dropped and its bundle disposed.
            Frames(1, AssetCacheData.CacheTime + 0.1f);
            Asset.ReleaseUnusedAssets();
            Assert.False(Asset.CacheDic.ContainsKey("ui/main"));
            Assert.True(loaded.IsDisposed);

            // The last owner letting go after CacheTime takes the entry out of the cache.
            side.RemoveRef(sideOwner);
            Assert.False(Asset.CacheDic.ContainsKey("ui/side"));

            // The saved uncompressed copy is used when its hash matches the manifest.
            File.Delete(Path.Combine(Asset.INTERNAL_DIR, "ui/main"));
            AssetCacheData fromCopy = null;
            // This succeeds because the first load recorded ui/main in UncompressMap under hash
            // h2, the hash RawMap still lists.
            Asset.Load(null, "ui/main", (cache, args) => fromCopy = cache);
            Assert.True(FramesUntil(() => fromCopy != null));
            Assert.Same(main, fromCopy.Loaded);

            // A listed bundle whose file is missing calls back with nothing and is not extracted.
            AddBundle("ui/lost", "h4");
            File.Delete(Path.Combine(Asset.INTERNAL_DIR, "ui/lost"));
            AssetCacheData lost = null;
            Asset.Load(null, "ui/lost", (cache, args) => lost = cache);
            Assert.True(FramesUntil(() => lost != null));
            Assert.Null(lost.Loaded);
            Assert.False(Asset.UncompressMap.ContainsKey("ui/lost"));
        }

        [Fact]
        public void UncompressAllSkipsUpToDateItems()
        {
            AddBundle("a", "h1");
            AddBundle("b", "h2");
            AddBundle("c", "h3");
            Directory.CreateDirectory(Asset.UPDATE_RES_DIR);
            // b has a newer copy in UPDATE_RES_DIR, and that copy is extracted instead of the
            // internal one.
            File.WriteAllBytes(Path.Combine(Asset.UPDATE_RES_DIR, "b"), FCompress.CompressLZMA(AssetBundle.ToBytes("updated")));
            // Giving c the same BundleData as RawMap marks it as already extracted with a matching
            // hash, so Run must skip it.
            Asset.UncompressMap["c"] = Asset.RawMap["c"];
            Directory.CreateDirectory(Asset.UNCOMPRESS_DIR);

            var all = new AssetUncompressAll();
            var progress = new List<string>();
            bool complete = false;
            all.AddEvent(AssetUncompressAll.EEvent.Progress, e => progress.Add(Path.GetFileName(((AssetUncompressAllEventParams)e).Path)));
            all.AddEvent(AssetUncompressAll.EEvent.Complete, e => complete = true);
            all.Run();
            Assert.True(TestUtil.WaitUntil(() => complete));
            // Progress fires only for the items actually extracted, here a then b. The
            // UncompressMap count of 3 shows that c is still counted.
            Assert.Equal(new[] { "a", "b" }, progress);
            Assert.Equal(AssetBundle.ToBytes("a", "a"), File.ReadAllBytes(Path.Combine(Asset.UNCOMPRESS_DIR, "a")));
            Assert.Equal(AssetBundle.ToBytes("updated"), File.ReadAllBytes(Path.Combine(Asset.UNCOMPRESS_DIR, "b")));
            Assert.False(File.Exists(Path.Combine(Asset.UNCOMPRESS_DIR, "c")));
            Assert.Equal(3, Asset.UncompressMap.Count);

            // The same instance runs again after the manifest changed.
            AddBundle("d", "h4");
            complete = false;
            all.Run();
            Assert.True(TestUtil.WaitUntil(() => complete));
            // Only the new d needs extracting, so it is the last progress event.
            Assert.Equal("d", progress.Last());
            // A further Run followed at once by Stop is not asserted on; these calls only must not
            // throw.
            all.Run();
            all.Stop();
        }
    }
}
