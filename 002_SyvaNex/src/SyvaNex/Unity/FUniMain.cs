/*
 * Scene bootstrap: Awake sets the singleton and adds Asset and SetTimeout to this object, and
 * Update advances GlobalEvent and FNetMng.
 */
using UnityEngine;

namespace SyvaNex.Unity
{
    public class FUniMain : MonoBehaviour
    {
        public static FUniMain Inst;
        public bool IsDev = false;
        public Canvas UIRoot;
        protected virtual void Awake()
        {
            Inst = this;

            gameObject.AddComponent<Asset>();
            gameObject.AddComponent<SetTimeout>();
        }

        protected virtual void Update()
        {
            GlobalEvent.Update();
            // Seconds become whole milliseconds: 12.3456 s gives 12345.
            FNetMng.Update((ulong)(uint)(Time.time * 1000f));
        }
    }
}
