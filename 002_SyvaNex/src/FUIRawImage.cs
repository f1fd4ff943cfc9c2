/*
 * Loads an image from the images root through Asset, holding this GameObject as the reference, and
 * shows the loaded texture.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using SyvaNex.Unity;
using SyvaNex;

public class FUIRawImage : RawImage
{
    public void Load(string path, Callback<FUIRawImage, object> call = null, object arg = null)
    {
        Asset.Load(this.gameObject, Paths.Get(Paths.EType.ImgRoot, path),
            (AssetCacheData cacheData, object[] args) =>
            {
                // Also runs when the load failed; Get then returns null and the texture is
                // cleared.
                texture = cacheData.Get<Texture>();

                // The caller's callback and argument return through Asset's args array.
                if (args[0] is Callback<FUIRawImage, object> callback) {
                    callback(this, args[1]);
                }
            },
            new object[] { call, arg }
        );
    }
}
