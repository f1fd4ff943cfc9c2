/*
 * Every main window becomes a full-screen child of its depth-group parent, puts the shared loading
 * mask over itself and closes the other modules' main windows while its layout loads. Once the
 * layout arrives, the CanvasGroup on its root is kept in Panel for input blocking. When the
 * opening step finishes, the mask is taken down and a pending history recovery runs once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SyvaNex.Unity
{
	/// <summary>
	/// UGUI主窗口基类
	/// 提供快速摆放视图深度组的接口
	/// </summary>
	public class BaseMainWindow : BaseWindowView
	{
		/// <summary>
		/// One mask is shared by every main window; each Show moves it under the window that called
		/// it last.
		/// </summary>
		public static ViewAssetLoadingMask LoadingMask;

		public static HashSet<string> CloseAllOtherMainViewExcludes = new HashSet<string>();

		public ViewHistory.HistoryRecoverHandler HistoryRecoverHandler;
		public CanvasGroup Panel;

		private EDepthGroup mDepthGroup;
		public EDepthGroup DepthGroup
		{
			get => mDepthGroup;
			set
			{
				mDepthGroup = value;
				// The enum's int value indexes ViewDepthGroup.Parents; false keeps the local
				// layout values rather than the world position.
				transform.SetParent(ViewDepthGroup.Parents[(int)mDepthGroup], false);
			}
		}

		protected override void Awake()
		{
			base.Awake();

			RectTransform rectTransform = GetComponent<RectTransform>();
			rectTransform.sizeDelta = Vector2.zero;
			rectTransform.anchorMin = Vector3.zero;
			rectTransform.anchorMax = Vector3.one;
			rectTransform.pivot = new Vector2(.5f, .5f);
			
			InitDefaultDepthGroup();
			ShowLoadingMask();

			CloseAllOtherMainView();
		}

		protected virtual void CloseAllOtherMainView()
		{
			foreach(var module in ModuleMng.Modules)
			{
				// Awake runs inside the AddComponent call in ModuleData.ViewShow, before
				// ViewShowing points at this window, so the same module's earlier main window is
				// closed too; exclusions match the short type name only.
				if (module.Value.ViewShowing != this && module.Value.ViewShowing is BaseMainWindow && 
					!CloseAllOtherMainViewExcludes.Contains(module.Value.ViewShowing.GetType().Name)) 
					module.Value.ViewClose();
			}
		}

		protected virtual void ShowLoadingMask()
		{
			LoadingMask?.Show(transform);
		}

		protected virtual void InitDefaultDepthGroup()
		{
			DepthGroup = EDepthGroup.MainWindow;
		}

		protected override void OnLoadAssetComplete(AssetCacheData asset, params object[] args)
		{
			base.OnLoadAssetComplete(asset, args);

			Panel = Loaded != null ? Loaded.GetComponent<CanvasGroup>() : null;
			if (Panel == null) throw new System.Exception("CanvasGroup not found in Main Window View " + name);
		}

		protected override void OnBeginFinish(FEventParams e)
		{
			base.OnBeginFinish(e);

			LoadingMask?.TryClose(transform);

			if (HistoryRecoverHandler != null)
			{
				HistoryRecoverHandler.OnRecover();
				HistoryRecoverHandler = null;
			}
		}

		protected override void EnableAllInput(bool v)
		{
			// Panel is null until the layout has arrived, or when it has no CanvasGroup; the window
			// still closes.
			if (Panel != null) Panel.blocksRaycasts = v;
		}
	}
}
