/*
 * Extends the UI button so each pointer click, press and release also calls per-instance callbacks
 * that receive the button itself. A click also calls one static callback shared by all buttons.
 */
using SyvaNex;
using SyvaNex.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FUIButton : Button
{
    /// <summary>
    /// Static, so assigning it sets the handler for every button; it runs after the instance's
    /// onClick.
    /// </summary>
    public static Callback<FUIButton> GlobalOnClick;

    public object AdditionData;

    /// <summary>
    /// Hides the base Button.onClick event, so through an FUIButton reference onClick names this
    /// callback.
    /// </summary>
    public Callback<FUIButton> onClick;
    public Callback<FUIButton> onMouseDown;
    public Callback<FUIButton> onMouseUp;

    public FUIText Label;

    public BaseView ParentView;

    /// <summary>
    /// 鼠标按下后抬起（1次）
    /// </summary>
    /// <param name="eventData"></param>
    public override void OnPointerClick(PointerEventData eventData)
    {
        // The base handling runs first; the callbacks below are invoked afterwards in any case.
        base.OnPointerClick(eventData);
        onClick?.Invoke(this);
        GlobalOnClick?.Invoke(this);
    }

    /// <summary>
    /// 鼠标按下
    /// </summary>
    /// <param name="eventData"></param>
    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        onMouseDown?.Invoke(this);
    }

    /// <summary>
    /// 鼠标按下后抬起（1次）
    /// </summary>
    /// <param name="eventData"></param>
    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        onMouseUp?.Invoke(this);
    }
}
