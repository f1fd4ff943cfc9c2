/*
 * Progress bar that sizes a foreground image by CurValue/MaxValue and fills a text from a
 * template. Setting either value recomputes the cached fraction, tweens the foreground over
 * TweenTime and rewrites the text. Start captures the foreground's full size once and anchors it
 * at the left middle, so every later size is a fraction of that captured size.
 */
using DG.Tweening;
using System;
using SyvaNex.Unity;
using UnityEngine;
using UnityEngine.UI;

public class FUIProgress : FEventUnity
{
    public bool IsHorizontal = true;
    [Range(-1, 1)]
    public int Flip = 1;
    public FUIImage UI_Foreground;
    public FUIImage UI_Background;
    public FUIText UI_Text;
    public float TweenTime = 0.5f;
    public int ProgressCount;
    [Tooltip("$CurV(CurValue), $MaxV(MaxValue), $%(percentage)")]
    public string TextTemplete = "$CurV/$MaxV";
    public long CurValue
    {
        get => mCurValue;
        set
        {
            if (mCurValue == value) return;
            // Values above MaxValue are capped to it; lower values are kept as given.
            mCurValue = Math.Min(value, mMaxValue);
            mPercentage = (float)mCurValue / mMaxValue;
            UpdateForeground(TweenTime);
            UpdateText();
        }
    }
    public long MaxValue
    {
        get => mMaxValue;
        set
        {
            if (mMaxValue == value) return;
            mMaxValue = value;
            mPercentage = (float)mCurValue / mMaxValue;
            UpdateForeground(TweenTime);
            UpdateText();
        }
    }

    private long mMaxValue = 100;
    private long mCurValue = 50;
    private float mPercentage = 0.5f;

    private Vector2 mForegroundOldSize;

    protected override void Start()
    {
        base.Start();
        // Read before the anchors change; this is the size shown at a fraction of 1.
        mForegroundOldSize = UI_Foreground.rectTransform.rect.size;
        UI_Foreground.rectTransform.anchorMax = new Vector2(0, 0.5f);
        UI_Foreground.rectTransform.anchorMin = new Vector2(0, 0.5f);
        // Differs from the initial 50, so the setter runs; the call after it then sets the size at
        // once.
        CurValue = 0;
        UpdateForeground(0);
        UpdateText();
    }

    public void UpdateForeground(float tweenTime)
    {
        // Width 200 with 30 of 100 gives 60; Flip -1 makes the size negative.
        var sizeDelta = IsHorizontal? new Vector2(mForegroundOldSize.x * mPercentage * Flip, mForegroundOldSize.y):
                        new Vector2(mForegroundOldSize.x, mForegroundOldSize.y * mPercentage * Flip);

        // A zero time sets the size directly instead of starting a DOTween tween.
        if (tweenTime == 0)
            UI_Foreground.rectTransform.sizeDelta = sizeDelta;
        else
            UI_Foreground.rectTransform.DOSizeDelta(sizeDelta, tweenTime);
    }

    public void UpdateText()
    {
        if (UI_Text == null) return;
        string t = TextTemplete.Replace("$CurV", mCurValue.ToString());
        t = t.Replace("$MaxV", mMaxValue.ToString());
        // 1 of 3 prints 33.33; "0.##" drops trailing zeros, so 50 of 100 prints 50.
        t = t.Replace("$%", ((float)mCurValue / mMaxValue * 100).ToString("0.##"));
        UI_Text.text = t;
    }
}
