// Stand-in for MoreMountains Tools: inspector attributes (no effect outside the editor).
using System;
using UnityEngine;

namespace MoreMountains.Tools
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class MMReadOnlyAttribute : PropertyAttribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class MMInspectorButtonAttribute : PropertyAttribute
    {
        public readonly string MethodName;
        public MMInspectorButtonAttribute(string methodName) { MethodName = methodName; }
    }
}
