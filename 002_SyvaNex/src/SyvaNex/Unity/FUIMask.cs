/*
 * UI mask component whose Awake currently does nothing.
 */
using UnityEngine;

namespace SyvaNex.Unity
{
    public class FUIMask : MonoBehaviour
    {
        void Awake()
        {
        }
    }
}
