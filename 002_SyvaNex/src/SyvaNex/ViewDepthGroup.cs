/*
 * Creates one full-stretch child RectTransform under parent for each EDepthGroup value below Max,
 * named after the value, and keeps them in Parents indexed by it. Each is appended after the
 * existing children, so later groups draw above earlier ones.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SyvaNex
{
    public static class ViewDepthGroup
    {
        public static Transform[] Parents;

        public static void GeneralDepthLayers(Transform parent, int layer)
        {
            Parents = new Transform[(int)EDepthGroup.Max];
            for (int i = 0; i < Parents.Length; i++)
            {
                GameObject groupGAO = new GameObject(((EDepthGroup)i).ToString() + " DepthGroup") { layer = 5, };
                // The layer argument replaces the 5 set in the initializer.
                groupGAO.layer = layer;
                RectTransform rectTrans = groupGAO.AddComponent<RectTransform>();
                rectTrans.sizeDelta = Vector2.zero; // -UI distance with parent view
                rectTrans.anchorMin = Vector3.zero; //the same to parent
                rectTrans.anchorMax = Vector3.one;  //the same to parent
                rectTrans.pivot = new Vector2(0.5f, 0.5f);//the same to parent
                Parents[i] = groupGAO.transform;
                // worldPositionStays false keeps the local stretch settings instead of adjusting
                // them for the parent.
                Parents[i].SetParent(parent, false);
            }
        }
    }
}
