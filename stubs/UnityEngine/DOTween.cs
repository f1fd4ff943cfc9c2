// Stand-in for DOTween (outside code, not on NuGet): only RectTransform.DOSizeDelta, run by a
// hidden "[DOTween]" object's Update on game time, moving linearly to the end value from the value
// found when the tween starts.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public class Tweener
    {
        internal RectTransform Target;
        internal Vector2 From, To;
        internal float StartTime, Duration;
        internal bool Started;
    }

    public static class DOTweenModuleUI
    {
        internal static List<Tweener> Tweens = new List<Tweener>();
        static DOTweenComponent mRunner;

        /// <summary>
        /// Moves sizeDelta to endValue over duration seconds; a newer tween on the same target
        /// replaces the older one.
        /// </summary>
        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration)
        {
            if (mRunner == null) mRunner = new GameObject("[DOTween]").AddComponent<DOTweenComponent>();
            Tweens.RemoveAll(t => t.Target == target);
            var tween = new Tweener { Target = target, To = endValue, Duration = duration };
            Tweens.Add(tween);
            return tween;
        }
    }

    public class DOTweenComponent : MonoBehaviour
    {
        void Update()
        {
            foreach (var t in DOTweenModuleUI.Tweens.ToArray())
            {
                // As in DOTween, a tween takes its start value when it starts, on its first update.
                if (!t.Started && t.Target != null)
                {
                    t.Started = true;
                    t.From = t.Target.sizeDelta;
                    t.StartTime = Time.time;
                }
                float k = Mathf.Clamp((Time.time - t.StartTime) / t.Duration, 0, 1);
                if (t.Target != null) t.Target.sizeDelta = t.From + (t.To - t.From) * k;
                if (k >= 1 || t.Target == null) DOTweenModuleUI.Tweens.Remove(t);
            }
        }
    }
}
