// Stand-in for an editor package: the [InspectorButton] attribute, which does nothing at run time.
using System;

namespace InEditorCustom.Interaction
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class InspectorButtonAttribute : Attribute { public InspectorButtonAttribute(string methodName) { } }
}
