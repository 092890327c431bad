using System;

namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// Marks a string property or field that is written encrypted and read back decrypted when the
    /// serializer's settings have UseEncryptionAttribute set.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false )]
    public sealed class JsonEncryptAttribute : Attribute
    {
    }
}
