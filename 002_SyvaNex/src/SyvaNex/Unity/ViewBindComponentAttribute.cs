/*
 * Attribute that marks a view field for binding, holding the lookup paths that BaseView reads.
 */
using UnityEngine;

namespace SyvaNex.Unity
{
    public class ViewBindComponentAttribute:System.Attribute
    {
        public string AbsolutePath;
        public string ParentPath;
    }
}
