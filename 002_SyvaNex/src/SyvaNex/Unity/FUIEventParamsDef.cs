/*
 * Parameters for view lifecycle events. Create fills only View, and leaves ViewType and ChildView
 * unset.
 */
using System;

namespace SyvaNex.Unity
{
    public class FUIEventParamsDef:FEventParams
    {
        public Type ViewType;
        public BaseView View;
        public BaseView ChildView;

        public static FUIEventParamsDef Create(BaseView view)
        {
            var ret = Create<FUIEventParamsDef>();
            ret.View = view;
            return ret;
        }
    }
}
