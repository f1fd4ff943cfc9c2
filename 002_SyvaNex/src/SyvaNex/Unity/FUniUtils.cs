/*
 * Static Unity helpers: running callbacks after a delay on a coroutine, cloning objects under a
 * parent, destroying all children, computing a level forward direction, and building a dash-joined
 * name path through the parents.
 */
using System.Collections;
using UnityEngine;

namespace SyvaNex.Unity
{
    public static class FUniUtils
    {
        /// <summary>
        /// 延时执行函数
        /// </summary>
        /// <param name="env">请确保env会正在运行。如果对象是被客户端调用的，那么可以把客户端放进去。如果没有，那么请使用FUniMain.Inst</param>
        /// <param name="time"></param>
        /// <param name="call"></param>
        public static void DelayRun(MonoBehaviour env, float time, Callback call)
        {
            // The coroutine belongs to env, so it stops if env is destroyed or its GameObject is
            // deactivated before the delay ends.
            env.StartCoroutine(DelayRun(time, call));
        }

        public static IEnumerator DelayRun(float time, Callback call)
        {
            // Zero or a negative time still waits one frame, because yielding 0 resumes on the
            // next frame, so the callback never runs synchronously.
            if (time <= 0)
                yield return 0;
            else
                yield return new WaitForSeconds(time);
            call?.Invoke();
        }

        /// <summary>
        /// 添加子节点
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static T AddChild<T>(T child, Transform parent) where T : Object
        {
            // Passing false to SetParent keeps the clone's local position, rotation and scale
            // instead of its world placement.
            var ret = (T)GameObject.Instantiate(child);
            if (parent != null)
            {
                if (ret is Transform)
                {
                    (ret as Transform).SetParent(parent, false);
                }
                else if (ret is GameObject)
                {
                    (ret as GameObject).transform.SetParent(parent, false);
                }
                else if (ret is Component)
                {
                    (ret as Component).transform.SetParent(parent, false);
                }
            }
            return ret;
        }

        /// <summary>
        /// 清除所有子节点
        /// </summary>
        /// <param name="transf"></param>
        public static void ClearChild(Transform transf)
        {
            // Walks backwards while children are detached. Detaching and deactivating make each
            // child leave the hierarchy and disappear at once, even though Destroy completes only
            // at the end of the frame.
            for (int i = transf.childCount - 1; i >= 0; i--)
            {
                var c = transf.GetChild(i).gameObject;
                c.transform.parent = null;
                c.SetActive(false);
                UnityEngine.Object.Destroy(c);
            }
        }

        /// <summary>
        /// 去除X旋转的前方向
        /// </summary>
        /// <param name="transf"></param>
        /// <returns></returns>
        public static Vector3 ForwardWithoutRotX(this Transform transf)
        {
            // Zeroing pitch keeps the direction horizontal. Example: euler (30, 90, 0) becomes (0,
            // 90, 0), which gives a forward of about (1, 0, 0).
            var v = transf.eulerAngles;
            v.x = 0;
            v = Quaternion.Euler(v) * Vector3.forward;
            return v;
        }

        /// <summary>
        /// 获取父级路径(名称使用-连接)
        /// </summary>
        /// <param name="transf"></param>
        /// <returns></returns>
        public static string GetParentsPathStr(Transform transf)
        {
            var ret = "";
            // The result starts with transf itself and then lists its ancestors, including
            // inactive ones. Button under Panel under Canvas gives "Button-Panel-Canvas".
            var ary = transf.GetComponentsInParent<Transform>(true);
            foreach (var c in ary)
            {
                ret += c.name + "-";
            }
            if (ret[ret.Length - 1] == '-')ret=ret.Substring(0, ret.Length - 1);
            return ret;
        }
    }
}
