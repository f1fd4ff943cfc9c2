/*
 * Produces a horizontally mirrored copy of a texture, column by column; Awake is empty.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FUIImageFlip : MonoBehaviour
{
    void Awake()
    {
    }

    public Texture2D Flip(Texture2D target)
    {
        Texture2D temp = new Texture2D(target.width, target.height);
        for (int i = 0; i < target.width; i++)
        {
            // Column i takes source column width-1-i; for width 4, 0←3 and 1←2.
            temp.SetPixels(i, 0, 1, target.height, target.GetPixels(target.width - i - 1, 0, 1, target.height));
        }
        temp.Apply();
        return temp;
    }
}
