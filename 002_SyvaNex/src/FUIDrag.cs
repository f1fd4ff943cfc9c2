/*
 * Lets a UI element be dragged by adding each pointer delta to its anchoredPosition, within
 * LimitDistance of where the drag began and inside the two clamp ranges. OnBeginDrag records the
 * start that OnDrag measures from and that OnEndDrag can restore. Callbacks report begin, every
 * actual move and end.
 */
using SyvaNex;
using UnityEngine;
using UnityEngine.EventSystems;

public class FUIDrag : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    public bool DragEndResetPos = false;
    public Callback<FUIDrag, Vector2, Vector3> OnDragMove;

    public Callback<FUIDrag> OnDragBegin;

    public Callback<FUIDrag> OnDragEnd;

    [Range(10, 100000)]
    public float LimitDistance  =100000;

    /// <summary>
    /// 锁对象上下限范围
    /// </summary>
    public Vector2 LimitTopBottom = new Vector2(-100000, 100000);

    /// <summary>
    /// 锁对象左右限范围
    /// </summary>
    public Vector2 LimitLeftRight = new Vector2(-100000, 100000);

    [HideInInspector]
    public Vector2 DragBeginPos;

    private RectTransform RectTransf;

    private void Awake()
    {
        RectTransf = GetComponent<RectTransform>();
    }

    public void OnDrag(PointerEventData eventData)
    {
        Vector2 pos = new Vector2(RectTransf.anchoredPosition.x + eventData.delta.x,
            RectTransf.anchoredPosition.y + eventData.delta.y);

        // A zero delta leaves the position unchanged, so no limits run and OnDragMove is not
        // called.
        if (RectTransf.anchoredPosition.x == pos.x && RectTransf.anchoredPosition.y == pos.y) return;

        // Beyond the limit, the point is replaced by one exactly LimitDistance from DragBeginPos,
        // in the direction RadianUni computes from the start towards pos.
        if (FMathVector.Distance(DragBeginPos, pos) > LimitDistance)
        {
            pos = DragBeginPos + FMathVector.ForwardXY(LimitDistance, FMathVector.RadianUni(DragBeginPos, pos));
        }

        // Clamping runs after the distance limit, so the box ranges win where they cut the circle;
        // each Vector2 holds min then max.
        pos.x = Mathf.Clamp(pos.x, LimitLeftRight.x, LimitLeftRight.y);
        pos.y = Mathf.Clamp(pos.y, LimitTopBottom.x, LimitTopBottom.y);

        RectTransf.anchoredPosition = pos;

        // Passes the raw pointer delta, which can differ from the real movement once a limit
        // applied.
        OnDragMove?.Invoke(this, eventData.delta, RectTransf.anchoredPosition);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Every OnDrag measures the distance limit from this position, so it must be set first.
        DragBeginPos = RectTransf.anchoredPosition;
        OnDragBegin?.Invoke(this);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        OnDragEnd?.Invoke(this);

        if (DragEndResetPos)
            RectTransf.anchoredPosition = DragBeginPos;

        // Cleared only after OnDragEnd and the optional restore, so end handlers can still read
        // the start position.
        DragBeginPos = Vector3.zero;
    }
}
