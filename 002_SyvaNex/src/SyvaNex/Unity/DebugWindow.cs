/*
 * A hidden in-game console: a diagonal swipe toggles a full-screen text box, and Submit runs the
 * text as "Type.Member value" against a public static method, field or property found by
 * reflection. Text that names no such member, or a field or property given without a value, goes
 * whole to DebugCmdCallback and the box stays open.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace SyvaNex.Unity
{
    public class DebugWindow : MonoBehaviour
    {
        public static Callback<string> DebugCmdCallback;
        public static DebugWindow Inst;

        public string CmdStr = "";
        public bool IsShow = false;

        private Vector3 mMouseDownPos = new Vector3();

        private void Awake()
        {
            Inst = this;
        }

        private void LateUpdate()
        {
            if(Input.GetMouseButtonDown(0))
                mMouseDownPos = Input.mousePosition;
            else if(Input.GetMouseButtonUp(0))
            {
                var mouseUpPos = Input.mousePosition;
                // Input.mousePosition starts at the bottom left, so the swipe runs from the
                // bottom-left corner to the top-right one; on 1920x1080 the press needs x≤192 and
                // y≤216, and the release needs x≥1728 and y≥864.
                if (mMouseDownPos.x <= Screen.width * 0.1f && mMouseDownPos.y <= Screen.height * 0.2f &&
                    mouseUpPos.x >= Screen.width * 0.9f && mouseUpPos.y >= Screen.height * 0.8f)
                {
                    IsShow = !IsShow;
                    // Pushing the press point out of range stops a later release from toggling
                    // again without a new press.
                    mMouseDownPos = new Vector3(float.MaxValue, float.MaxValue);
                }
            }
        }

        private void OnGUI()
        {
            if (!IsShow) return;

            CmdStr = GUILayout.TextField(CmdStr, 
                GUILayout.Width(Screen.width), 
                GUILayout.Height(Screen.height - Screen.height * 0.1f));

            if (GUILayout.Button("Submit",
                GUILayout.Width(Screen.width),
                GUILayout.Height(Screen.height * 0.1f)))
            {

                // Only the text before the first '.' is the type name: "Foo.Bar 5" looks up Foo
                // and splits "Bar 5" into member Bar and value "5"; any words after the second are
                // ignored.
                int index = CmdStr.IndexOf('.');
                if (index >= 0)
                {
                    var type = Runtime.GetType(CmdStr.Substring(0, index), false);
                    
                    if(type != null)
                    {
                        var cmds = CmdStr.Substring(index + 1).Split(' ');
                        var method = type.GetMethod(cmds[0]);
                        if(method != null)
                        {
                            // A null target makes this a static call; a method wins over a field
                            // or property with the same name.
                            method.Invoke(null, cmds.Length > 1 ? new object[] { cmds[1] } : null);
                            IsShow = false;

                            return;
                        }

                        var field = type.GetField(cmds[0]);
                        if(field != null && cmds.Length > 1)
                        {
                            // Setting a field or property needs a value after the member name,
                            // converted to the member's type; without one the text goes to
                            // DebugCmdCallback.
                            field.SetValue(null, Convert.ChangeType(cmds[1], field.FieldType));
                            IsShow = false;

                            return;
                        }

                        var prop = type.GetProperty(cmds[0]);
                        if(prop != null && cmds.Length > 1)
                        {
                            prop.SetValue(null, Convert.ChangeType(cmds[1], prop.PropertyType));
                            IsShow = false;

                            return;
                        }
                    }
                }

                DebugCmdCallback?.Invoke(CmdStr);
            }
        }

        private void OnDestroy()
        {
            Inst = null;
        }
    }
}
