/*
 * View classes for nested UGUI parts. BaseCanvasView keeps the widgets it adds in ChildWidgets and
 * ends them in OnEnd, while BaseChildWidget and BaseChildWindow record the parent and the root
 * main window they hang under. A widget uses its own GameObject as its loaded layout; a child
 * window uses its own children if it has any, and otherwise instantiates the prefab named after
 * its class from the root window's asset cache. Widgets are attached from an existing object or
 * loaded from a resource path, and every route calls SetParentView right after AddComponent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SyvaNex.Unity
{
	/// <summary>
	/// UGUI子部件基类
	/// 解决组件嵌套显示、隐藏与释放问题
	/// </summary>
	public class BaseChildWidget : BaseCanvasView, IWindowChildView
	{
		public BaseMainWindow RootView { get; private set; }
		public BaseCanvasView ParentView { get; private set; }

		protected override void LoadViewAsset()
		{
			Loaded = this.gameObject;
			OnLoadAssetComplete(null, null);
		}

		public void SetParentView(BaseCanvasView view)
		{
			ParentView = view;
			// The parent must be a main window or another child view, or the cast fails; the root
			// is passed down, so a widget under a child window gets that window's root.
			RootView = (view is BaseMainWindow) ? (BaseMainWindow)view : ((IWindowChildView)view).RootView;
		}
	}

	/// <summary>
	/// UGUI子窗口基类
	/// 解决窗口嵌套显示、隐藏与释放问题
	/// </summary>
	public class BaseChildWindow : BaseWindowView, IWindowChildView
	{
		public BaseMainWindow RootView { get; private set; }
		public BaseWindowView ParentView { get; private set; }

		protected override void LoadViewAsset()
		{
			if (transform.childCount > 0)
			{
				Loaded = gameObject;
			}
			else
			{
				Type curType = GetType();

				// RootView must already be set by SetParentView, and the prefab must be named
				// exactly like the class.
				var cache = Asset.FindRefObjCache(RootView.gameObject, null);
				if (!cache.Bundle.Contains(curType.Name)) throw new Exception("not found child view : " + curType.Name);

				Loaded = FUniUtils.AddChild<GameObject>(cache.Get<GameObject>(curType.Name), transform);
			}

			OnLoadAssetComplete(null, null);
		}

		public void SetParentView(BaseCanvasView view)
		{
			// A child window's parent must be a window view, so this cast throws for a plain
			// canvas view.
			ParentView = (BaseWindowView)view;
			RootView = (view is BaseMainWindow) ? (BaseMainWindow)view : ((IWindowChildView)view).RootView;
		}
	}

	/// <summary>
	/// UGUI视图基类
	/// 与窗口的区别：拥有视图层级管理机制
	/// 同级的窗口会像网页一样互相覆盖，而视图 不会
	/// </summary>
	public class BaseCanvasView : BaseView
	{
		/// <summary>
		/// UGUI子部件集合 用于管理子部件的释放（如果有的话）
		/// </summary>
		public List<BaseChildWidget> ChildWidgets;

		protected override void Awake()
		{
			ChildWidgets = new List<BaseChildWidget>();
			base.Awake();
		}

		/// <summary>
		/// 加载UGUI子部件
		/// </summary>
		/// <typeparam name="T">部件类型</typeparam>
		/// <param name="child">部件对象作为子对象进行进行加载 - 通常该对象会有事先摆好的转换状态 </param>
		/// <returns></returns>
		public T AddWidget<T>(GameObject child) where T : BaseChildWidget => AddWidget<T>(null, child);

        /// <summary>
		/// 加载UGUI子部件
		/// </summary>
		/// <typeparam name="T">部件类型</typeparam>
		/// <param name="child">部件对象作为子对象进行进行加载 - 通常该对象会有事先摆好的转换状态 </param>
		/// <param name="parent">部件对象将加载的父节点</param>
		/// <returns></returns>
		public T AddWidget<T>(Transform parent, GameObject child) where T : BaseChildWidget
        {
			// A child with no parent, such as a prefab, is replaced by what FUniUtils.AddChild
			// returns; a child already in the hierarchy is moved under parent keeping its local
			// layout, or left where it is when parent is null.
			if (child.transform.parent == null) child = FUniUtils.AddChild<GameObject>(child, parent);
            else if (parent != null) child.transform.SetParent(parent, false);

			// AddComponent runs the widget's Awake before SetParentView, so ParentView and
			// RootView are null during Awake.
			T widget = child.AddComponent<T>();
			widget.SetParentView(this);

			ChildWidgets.Add(widget);

			return widget;
		}

		/// <summary>
		/// 加载UGUI子部件
		/// </summary>
		/// <param name="t">部件类型</param>
		/// <param name="child">部件对象作为子对象进行进行加载 - 通常该对象会有事先摆好的转换状态 </param>
		/// <returns></returns>
		public BaseChildWidget AddWidget(Type t, GameObject child) => AddWidget(t, null, child);

        /// <summary>
		/// 加载UGUI子部件
		/// </summary>
		/// <param name="t">部件类型</param>
		/// <param name="child">部件对象作为子对象进行进行加载 - 通常该对象会有事先摆好的转换状态 </param>
		/// <param name="parent">部件对象将加载的父节点</param>
		/// <returns></returns>
		public BaseChildWidget AddWidget(Type t, Transform parent, GameObject child)
		{
			if (child.transform.parent == null) child = FUniUtils.AddChild<GameObject>(child, parent);
			else if (parent != null) child.transform.SetParent(parent, false);

			BaseChildWidget widget = (BaseChildWidget)child.AddComponent(t);
			widget.SetParentView(this);

			ChildWidgets.Add(widget);

			return widget;
		}

		/// <summary>
		/// 加载UGUI子部件
		/// </summary>
		/// <typeparam name="T">部件类型</typeparam>
		/// <param name="parent">部件对象将加载的父节点</param>
		/// <param name="callback">加载部件完成后的回调</param>
		/// <param name="paths">资源路径
		/// <para>长链式的路径参数会被加载器识别为：在资源包中搜索符合所有条件的资源对象</para>
		/// <para>例如路径参数为：blue.red.whatever</para>
		/// <para>加载器将会在所有资源包中搜索 带有这三个标记的资源对象 而不是：加载blue资源包中的red标记在内的其中一个资源对象</para>
		/// </param>
		public void AddWidget<T>(Transform parent, Callback<T> callback, string paths) where T : BaseChildWidget =>
			Asset.Load(null, Paths.Get(Paths.EType.OtherResRoot, paths), OnLoadWidgetComplete, parent, typeof(T), callback);
		/// <summary>
		/// 加载UGUI子部件
		/// </summary>
		/// <param name="t">部件类型</param>
		/// <param name="parent">部件对象将加载的父节点</param>
		/// <param name="callback">加载部件完成后的回调</param>
		/// <param name="paths">资源路径
		/// <para>长链式的路径参数会被加载器识别为：在资源包中搜索符合所有条件的资源对象</para>
		/// <para>例如路径参数为：blue.red.whatever</para>
		/// <para>加载器将会在所有资源包中搜索 带有这三个标记的资源对象 而不是：加载blue资源包中的red标记在内的其中一个资源对象</para>
		/// </param>
		public void AddWidget(Type t,  Transform parent, Callback<BaseChildWidget> callback, string paths) =>
			Asset.Load(null, Paths.Get(Paths.EType.OtherResRoot, paths), OnLoadWidgetComplete, parent, t, callback);

		/// <summary>
		/// Asset.Load hands back the extra arguments in the order given: parent, widget type,
		/// callback. The callback is kept as a plain Delegate because it may be a Callback&lt;T&gt;
		/// or a Callback&lt;BaseChildWidget&gt;, so it is called through reflection with the new
		/// widget.
		/// </summary>
		private void OnLoadWidgetComplete(AssetCacheData asset, object[] args)
		{
			Transform parent = args[0].T<Transform>();
			Type type = args[1].T<Type>();
			Delegate callback = (Delegate)args[2];

			GameObject c = FUniUtils.AddChild<GameObject>(asset.Loaded as GameObject, parent);
			
			BaseChildWidget widget = (BaseChildWidget)c.AddComponent(type);
			widget.SetParentView(this);

			ChildWidgets.Add(widget);

			if(callback != null)
				callback.Method.Invoke(callback.Target, new object[] { widget });
		}

		/// <summary>
		/// 移除UGUI子部件
		/// </summary>
		/// <param name="widget"></param>
		public void RemoveWidget(BaseChildWidget widget)
		{
			// Widgets this view did not add are ignored.
			if (!ChildWidgets.Contains(widget)) return;

			widget.OnEnd();
			ChildWidgets.Remove(widget);
		}

		public override void OnEnd()
		{
			// Child widgets end before the view itself.
			foreach (var widget in ChildWidgets)
				widget.OnEnd();

			base.OnEnd();
		}
	}
}
