// Stand-in for the identity attribute of interop types embedded from Inventor's type library. The Flow_*.cs
// types are built here into the interop assembly itself, where no type is embedded: the attribute only
// records the identity, so that compilers referencing this assembly treat the types as its own.
using System;

namespace Inventor
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Delegate | AttributeTargets.Struct, Inherited = false)]
    public sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
            Scope = scope;
            Identifier = identifier;
        }

        public string Scope { get; }

        public string Identifier { get; }
    }
}
