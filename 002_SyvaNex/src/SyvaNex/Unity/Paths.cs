using UnityEngine;

namespace SyvaNex.Unity
{
    [System.Serializable]
    public class Paths
    {
        public enum EType
        {
            None,
            AtlasRoot,
            ModuleViewRoot,
            ModelResRoot,
            MediaRoot,
            ConfigRoot,

            SceneRoot,
            EffectRoot,
            ImgRoot,
            OtherResRoot,
        }

        public const string EXTENSION = ".FAssets";

        /// <summary>
        /// Order must match EType, which indexes this array.
        /// </summary>
        public string[] PathTypes = new string[]
        {
            "",
            "Atlas/",
            "ModuleViews/",
            "ModelRes/",
            "Medias/",
            "Configs/",

            "GameScenes/",
            "Effects/",
            "Images/",
            "OtherRes/",
        };

        public static Paths inst = new Paths();


        public static string GetStreamingAssetsPath()
        {            
            return Application.streamingAssetsPath + "/";
        }

        /// <summary>
        /// For ImgRoot and "icon", dev mode gives the Resources path "Images/icon". Otherwise the
        /// result is the manifest key that Asset takes, relative to its folders: "Images/icon",
        /// then EXTENSION.
        /// </summary>
        public static string Get(EType type, params string[] names)
        {
            string p = inst.PathTypes[(int)type];
            p += string.Join("/", names);
            if (!FUniMain.Inst.IsDev) p += EXTENSION;
            return p;
        }
    }
}
