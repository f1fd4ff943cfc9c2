/*
 * Image that reports clicks on itself through onClick, passing itself.
 */
using SyvaNex;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FUIImage : Image, IPointerClickHandler
{
    public Callback<FUIImage> onClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        onClick?.Invoke(this);
    }
}
