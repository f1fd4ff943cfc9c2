/*
 * A single overlay that Show moves under the view being loaded, calling ViewLocker.Lock under its
 * flag and closing itself after ShowTimeout real seconds; Close returns it to its original parent,
 * unlocks and hides it.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SyvaNex.Unity
{
    public abstract class ViewAssetLoadingMaskAnim : MonoBehaviour
    {
        public abstract void SetActivity(bool v);
    }

    public class ViewAssetLoadingMask : MonoBehaviour
    {
        public const string LOCK_UI_FLAG = nameof(ViewAssetLoadingMask);
        public float ShowTimeout = 5;
        public ViewAssetLoadingMaskAnim[] Anims;

        private Transform mParent;

        private void Awake()
        {
            // If the mask starts inactive, Awake first runs at SetActive(true) in Show, still
            // before the reparenting, so mParent is the original parent.
            mParent = transform.parent;
        }
        private void Start()
        {
        }

        private IEnumerator TimeoutClose()
        {
            yield return new WaitForSecondsRealtime(ShowTimeout);

            Close();
        }

        public void Show(Transform loadingView)
        {
            gameObject.SetActive(true);
            ViewLocker.Lock(LOCK_UI_FLAG, ShowTimeout);

            transform.SetParent(loadingView, false);

            // Restarting the coroutine makes the timeout count from the latest Show.
            StopAllCoroutines();
            StartCoroutine(TimeoutClose());

            Array.ForEach(Anims, v => v.SetActivity(true));
        }

        public void Close()
        {
            ViewLocker.Unlock(LOCK_UI_FLAG);

            transform.SetParent(mParent, false);
            transform.SetSiblingIndex(0);

            StopAllCoroutines();

            Array.ForEach(Anims, v => v.SetActivity(false));
            gameObject.SetActive(false);
        }

        public bool TryClose(Transform loadingView)
        {
            // Another view's Show may have taken the mask since then, in which case it is left
            // alone.
            if (transform.parent != loadingView) return false;

            Close();

            return true;
        }
    }
}
