using System;
using System.IO;

namespace Calbevia.DotNet.OS
{
    /// <summary>
    /// Information about the operating system and the executables on it.
    /// </summary>
    public static class OsInfo
    {
        private const ushort PE32_MAGIC = 0x10b;
        private const ushort PE32PLUS_MAGIC = 0x20b;
        private const int CLR_DIRECTORY_INDEX = 14;
        private const uint COMIMAGE_FLAGS_32BITREQUIRED = 0x00000002;

        /// <summary>
        /// True when the operating system is 64-bit.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// Reads the bitness of an executable or dll from its PE and CLR headers.
        /// </summary>
        /// <param name="filePath">Path of the executable or dll.</param>
        /// <returns>
        /// NotFound for a missing file or one that is not a PE image, x64 for a PE32+ image, x86 for a native
        /// PE32 image or a 32-bit-required .NET image, AnyCPU for any other .NET image.
        /// </returns>
        public static AssemblyBitness GetAssemblyBitness(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return AssemblyBitness.NotFound;
            }

            try
            {
                using (var reader = new BinaryReader(File.OpenRead(filePath)))
                {
                    var stream = reader.BaseStream;
                    if (reader.ReadUInt16() != 0x5A4D) // "MZ"
                    {
                        return AssemblyBitness.NotFound;
                    }

                    stream.Position = 0x3C;
                    stream.Position = reader.ReadInt32();
                    if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
                    {
                        return AssemblyBitness.NotFound;
                    }

                    // COFF file header: Machine, NumberOfSections, TimeDateStamp, PointerToSymbolTable,
                    // NumberOfSymbols, SizeOfOptionalHeader, Characteristics.
                    reader.ReadUInt16();
                    int nSections = reader.ReadUInt16();
                    stream.Position += 12;
                    int nOptionalHeaderSize = reader.ReadUInt16();
                    reader.ReadUInt16();

                    long optionalHeaderStart = stream.Position;
                    ushort magic = reader.ReadUInt16();
                    if (magic == PE32PLUS_MAGIC)
                    {
                        return AssemblyBitness.x64;
                    }
                    if (magic != PE32_MAGIC)
                    {
                        return AssemblyBitness.NotFound;
                    }

                    // PE32: the data directories start at offset 96 of the optional header, 8 bytes each.
                    stream.Position = optionalHeaderStart + 92;
                    if (reader.ReadUInt32() <= CLR_DIRECTORY_INDEX)
                    {
                        return AssemblyBitness.x86;
                    }
                    stream.Position = optionalHeaderStart + 96 + CLR_DIRECTORY_INDEX * 8;
                    uint clrHeaderRva = reader.ReadUInt32();
                    if (clrHeaderRva == 0)
                    {
                        return AssemblyBitness.x86;
                    }

                    // Find the section holding the CLR header to turn its address into a file offset.
                    stream.Position = optionalHeaderStart + nOptionalHeaderSize;
                    for (int i = 0; i < nSections; i++)
                    {
                        long sectionStart = stream.Position;
                        stream.Position += 8;
                        uint virtualSize = reader.ReadUInt32();
                        uint virtualAddress = reader.ReadUInt32();
                        uint rawSize = reader.ReadUInt32();
                        uint rawPointer = reader.ReadUInt32();
                        if (clrHeaderRva >= virtualAddress && clrHeaderRva < virtualAddress + Math.Max(virtualSize, rawSize))
                        {
                            // CLR header: cb, MajorRuntimeVersion, MinorRuntimeVersion, MetaData, Flags.
                            stream.Position = rawPointer + (clrHeaderRva - virtualAddress) + 16;
                            uint flags = reader.ReadUInt32();
                            return (flags & COMIMAGE_FLAGS_32BITREQUIRED) != 0 ? AssemblyBitness.x86 : AssemblyBitness.AnyCPU;
                        }
                        stream.Position = sectionStart + 40;
                    }

                    return AssemblyBitness.NotFound;
                }
            }
            catch (EndOfStreamException)
            {
                return AssemblyBitness.NotFound;
            }
        }
    }
}
