using System;

namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// Marks a property or field that the library's serializer neither writes nor reads. It may
    /// stand on static members too, which are never serialized.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false )]
    public sealed class JsonIgnoreAttribute : Attribute
    {
    }
}
