/*
 * Declares marker attributes that carry no members and only restrict where they may be applied;
 * the view attribute also counts as a path reference through inheritance.
 */
using System;

namespace SmsMain.Annotations {
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcViewAttribute : PathReferenceAttribute {
        public AspMvcViewAttribute() {
        }
    }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class AspMvcActionSelectorAttribute : Attribute {}
    /// <summary>
    /// Inherited = true lets overrides of a marked method carry the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
    public sealed class RazorSectionAttribute : Attribute{}
    public class PathReferenceAttribute : Attribute {}
}
