/*
 * Base UI view component. On Awake it moves to the UI layer, creates its sync combiner and starts
 * loading a prefab named after its concrete type. When the load completes, the prefab is cloned
 * under this object, public "UI_" fields are filled by reflection, and OnBegin runs. OnBegin and
 * OnEnd each register a finish handler on Sync and call TryAllFinish one frame later. Each
 * lifecycle stage dispatches a global event that carries this view. OnEnd throws if it is called
 * again, and its finish step destroys the game object.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SyvaNex.Unity
{
    public class BaseView : FEventUnity, IDisposableEx
    {
        
        public enum EEvent { ViewStart, ViewBegin, ViewBeginFinish, ViewEndFinish, ViewEnd, ViewDestory }

        /// <summary>
        /// Set by OnEnd, and makes any second OnEnd call throw.
        /// </summary>
        [HideInInspector] public bool          IsEnding;
        public                   GameObject    Loaded;
        public                   FSyncCombiner Sync;
        public                   RectTransform RectTransf;

        public                  ModuleData              Module { get; internal set; }
        private                 FEventSmartListener     mEventListener;
        /// <summary>
        /// Created on first access, so a view that never uses it never allocates one, and
        /// OnEndFinish disposes it only if it exists.
        /// </summary>
        public FEventSmartListener EventListener
        {
            get
            {
                 if (mEventListener == null)
                     mEventListener = new FEventSmartListener();
                 return mEventListener;
            }
        }

        /// <summary>
        /// Awake
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            gameObject.layer = LayerMask.NameToLayer("UI");
            // Created before LoadViewAsset so that Sync already exists when the load callback
            // reaches OnBegin.
            Sync             = new FSyncCombiner();
            LoadViewAsset();
        }

        protected virtual void LoadViewAsset()
        {
            RectTransf = gameObject.AddComponent<RectTransform>();
            // The type name is used for both path parts, so a view class Shop loads from the
            // module root with "Shop" and "Shop".
            var n = GetType().Name;
            Asset.Load(gameObject, Paths.Get(Paths.EType.ModuleViewRoot, n, n), OnLoadAssetComplete, null);
        }

        protected override void Start()
        {
            base.Start();
            GlobalEvent.Dispatch(EEvent.ViewStart,FUIEventParamsDef.Create(this));
        }

        public virtual void OnBegin()
        {
            // The finish check is deferred one frame, so Sync handlers added during OnBegin or
            // this frame are counted before TryAllFinish runs.
            Sync.AddEvent(FSyncCombiner.EEvent.Finish, OnBeginFinish);
            FUniUtils.DelayRun(FUniMain.Inst, 0, () => Sync.TryAllFinish());
            GlobalEvent.Dispatch(EEvent.ViewBegin, FUIEventParamsDef.Create(this));
        }

        public virtual void OnEnd()
        {
            // "this == null" uses Unity's overloaded comparison, which catches a component whose
            // object has already been destroyed.
            if (IsEnding || IsDisposed || this == null)
                throw new Exception("this already dispose");
            // Raycasts are switched off first so the view cannot be clicked while it is ending.
            EnableAllInput(false);
            IsEnding               = true;
            // Aborts loads still owned by this game object, so a late load callback does not run
            // on a view that is closing.
            Asset.FindRefObjLoadingAndAbort(gameObject);
            // Sync is cleared before OnEndFinish is registered, so the end phase starts from an
            // empty combiner rather than from whatever the begin phase left behind.
            Sync.Clear();
            Sync.AddEvent(FSyncCombiner.EEvent.Finish, OnEndFinish);
            FUniUtils.DelayRun(FUniMain.Inst, 0, () => Sync.TryAllFinish());
            GlobalEvent.Dispatch(EEvent.ViewEnd,FUIEventParamsDef.Create(this));
        }

        protected virtual void OnBeginFinish(FEventParams e)
        {
            Sync.Clear();
            GlobalEvent.Dispatch(EEvent.ViewBeginFinish,FUIEventParamsDef.Create(this));
        }

        protected virtual void OnEndFinish(FEventParams e)
        {
            // Disposing the listener here, before Destroy, ends its subscriptions while the object
            // still exists.
            mEventListener?.Dispose();
            Loaded          = null;
            Destroy(gameObject);
            GlobalEvent.Dispatch(EEvent.ViewEndFinish,FUIEventParamsDef.Create(this));
        }

        protected virtual void OnLoadAssetComplete(AssetCacheData asset, object[] args)
        {
            if (asset != null)
            {
                // A result whose Loaded is null stops here, so no fields are bound and OnBegin
                // never runs.
                if (asset.Loaded != null)
                {
                    Loaded = FUniUtils.AddChild<GameObject>(asset.Get<GameObject>(), transform);
                }
                else
                {
                    return;
                }
            }
            
            // Only public instance fields are scanned, including inherited ones. The "UI_" prefix
            // is stripped, so UI_Title is looked up as the child named "Title".
            var fs = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < fs.Length; i++)
            {
                var f = fs[i];
                if (!f.Name.StartsWith("UI_"))
                    continue;
                BindComponentField(f,f.Name.Substring(3));
            }

            // When there is no asset, nothing is instantiated and OnBegin is deferred one frame on
            // this view. A loaded asset begins at once.
            if (asset == null) 
                FUniUtils.DelayRun(this,0, OnBegin);
            else 
                OnBegin();
        }

        protected virtual void BindComponentField(FieldInfo field, string fieldName)
        {
            // Fields without ViewBindComponentAttribute are left untouched even if they carry the
            // "UI_" prefix.
            var bindComp = field.GetCustomAttribute<ViewBindComponentAttribute>();
            if (bindComp != null)
            {
                Transform bindTransf = null;
                // The search always starts at ParentPath under the cloned prefab. AbsolutePath,
                // when given, replaces the field name and is resolved relative to that node.
                // Example: UI_Title with ParentPath "Header" and no AbsolutePath resolves to
                // Header/Title.
                bindTransf = Loaded.transform.Find(bindComp.ParentPath);
                if (bindTransf == null)
                {
                    Debug.LogError(this+"Not Found Bind Component in "+bindComp.ParentPath+fieldName);
                    return;
                }
                if (bindComp.AbsolutePath.IsNullOrEmpty())
                {
                    bindTransf = bindTransf.Find(fieldName);
                }
                else
                {
                    bindTransf = bindTransf.Find(bindComp.AbsolutePath);
                }

                if (bindTransf == null)
                {
                    Debug.LogError(this+"Not Found Bind Component in "+bindComp.ParentPath+fieldName);
                    return;
                }

                // An array field receives one element per direct child of the found node, in
                // sibling order. An element is null when that child lacks the requested component.
                if (field.FieldType.IsArray)
                {
                    var eleType = field.FieldType.GetElementType();
                    var ary     = Array.CreateInstance(eleType, bindTransf.childCount);
                    for (int i = 0; i < ary.Length; i++)
                    {
                        if (eleType == typeof(GameObject))
                            ary.SetValue(bindTransf.GetChild(i).gameObject,i);
                        else if (eleType == typeof(Transform))
                            ary.SetValue(bindTransf.GetChild(i),i);
                        else
                            ary.SetValue(bindTransf.GetChild(i).GetComponent(eleType), i);
                    }
                    field.SetValue(this,ary);
                }
                else
                {
                    if (field.FieldType==typeof(GameObject))
                        field.SetValue(this,bindTransf.gameObject);
                    else if (field.FieldType == typeof(Transform))
                        field.SetValue(this, bindTransf);
                    else
                        field.SetValue(this,bindTransf.GetComponent(field.FieldType));
                }
            }
        }

        protected virtual void EnableAllInput(bool v)
        {
            // GetComponentsInChildren skips inactive objects here, so Graphics under inactive
            // children keep their raycastTarget value.
            Array.ForEach(GetComponentsInChildren<Graphic>(),element => element.raycastTarget =v);
        }
    }
}
