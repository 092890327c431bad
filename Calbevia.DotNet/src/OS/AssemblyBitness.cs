namespace Calbevia.DotNet.OS
{
    /// <summary>
    /// Bitness of an assembly.
    /// </summary>
    public enum AssemblyBitness
    {
        /// <summary>
        /// Assembly not found.
        /// </summary>
        NotFound,
        /// <summary>
        /// X86 assembly.
        /// </summary>
        x86,
        /// <summary>
        /// X64 assembly.
        /// </summary>
        x64,
        /// <summary>
        /// Any CPU
        /// </summary>
        AnyCPU
    }
}
