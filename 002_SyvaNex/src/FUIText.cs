/*
 * Plain Text subclass with no added members; FUIButton and FUIProgress reference it.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class FUIText : Text
{
}
