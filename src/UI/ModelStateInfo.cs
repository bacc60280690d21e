/*
 * Defines immutable records describing which model states a property edit reaches and how a
 * property group renders, plus the enum that classifies that reach.
 */
using System;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed record ModelStateInfo(ModelStateScope Scope, string[] ModelStateNames)
    {
        /// <summary>
        /// Shared empty value: scope None with no state names.
        /// </summary>
        public static ModelStateInfo None { get; } = new ModelStateInfo(
            ModelStateScope.None,
            Array.Empty<string>());
    }
    internal sealed record PropertyGroupRenderInfo(string Name, bool CollapsedByDefault, int PropertyCount);

    /// <summary>
    /// The model states a property edit reaches.
    /// </summary>
    internal enum ModelStateScope
    {
        None,
        Factory,
        Member,
        Multiple
    }
}
