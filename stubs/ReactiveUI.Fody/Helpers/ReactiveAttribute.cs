// Replacement of ReactiveUI.Fody.Helpers, which no registry serves: the attribute that the ReactiveUI.Fody
// weaver (stubs/ReactiveUI.Fody) looks for.
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>The property raises its change through ReactiveUI once the assembly is woven.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
