/*
 * Names the depth layers from BottomMost up to TopMost, followed by Max.
 */
namespace SyvaNex
{
    public enum EDepthGroup
    {
        BottomMost, Bottom, MainWindow, Popup, Top, TopMost, Max
    }
}
