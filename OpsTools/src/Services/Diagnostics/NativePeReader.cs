using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpsTools.Services.Diagnostics;

/// <summary>One module a PE file imports, directly or delay-loaded, with the symbols it takes.</summary>
public sealed class NativeImport
{
    public string Module { get; set; } = "";
    public bool Delayed { get; set; }
    /// <summary>Symbol names; imports by ordinal are written "#N".</summary>
    public List<string> Symbols { get; } = new();
}

public sealed class NativePeImage
{
    /// <summary>The COFF machine field: 0x8664 x64, 0x14C x86, 0xAA64 ARM64.</summary>
    public ushort Machine { get; set; }
    public string Architecture { get; set; } = "";
    /// <summary>Loads into a 64-bit x64 process: native x64, or a managed image not bound to 32 bits.</summary>
    public bool CompatibleWithX64 { get; set; }
    public bool IsManaged { get; set; }
    /// <summary>Filled only when the tables were read.</summary>
    public List<NativeImport> Imports { get; } = new();
    /// <summary>Exported names and "#N" ordinals; filled only when the tables were read.</summary>
    public HashSet<string> Exports { get; } = new(StringComparer.Ordinal);
}

/// <summary>Reads the machine, CLR flags, import, delay-import and export tables of a PE file.</summary>
public sealed class NativePeReader
{
    private const long MaxFileSize = 512L * 1024 * 1024;
    private const int HeaderBytes = 64 * 1024;

    public static byte[] ReadBytes(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("文件不存在：" + path, path);
        if (info.Length > MaxFileSize) throw new InvalidDataException("文件过大：" + path);
        return File.ReadAllBytes(path);
    }

    /// <summary>Without tables only the headers are read, so a large executable is not loaded whole.</summary>
    public NativePeImage Read(string path, bool readTables)
    {
        if (readTables) return Read(ReadBytes(path), true);
        using var stream = File.OpenRead(path);
        var buffer = new byte[Math.Min(stream.Length, HeaderBytes)];
        int read = 0, n;
        while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0) read += n;
        return Read(buffer, false);
    }

    public NativePeImage Read(byte[] bytes, bool readTables)
    {
        var pe = new Pe(bytes);
        var image = new NativePeImage { Machine = pe.Machine };
        var clr = pe.Directory(14);
        uint corFlags = 0;
        if (clr.Rva != 0 && pe.TryOffset(clr.Rva, out var cor))
        {
            image.IsManaged = true;
            corFlags = pe.U32(cor + 16);
        }
        bool ilOnly = (corFlags & 0x1) != 0, requires32 = (corFlags & 0x2) != 0;
        string machine = pe.Machine switch
        {
            0x8664 => "x64", 0x14C => "x86", 0xAA64 => "ARM64", 0x1C4 => "ARM", 0x200 => "IA64",
            _ => "0x" + pe.Machine.ToString("X4")
        };
        if (image.IsManaged && ilOnly && pe.Machine == 0x14C && !requires32)
        {
            image.Architecture = "AnyCPU (.NET)";
            image.CompatibleWithX64 = true;
        }
        else
        {
            image.Architecture = image.IsManaged ? machine + " (.NET)" : machine;
            image.CompatibleWithX64 = pe.Machine == 0x8664;
        }
        if (readTables)
        {
            ReadImports(pe, image);
            ReadDelayImports(pe, image);
            ReadExports(pe, image);
        }
        return image;
    }

    private static void ReadImports(Pe pe, NativePeImage image)
    {
        var dir = pe.Directory(1);
        if (dir.Rva == 0 || !pe.TryOffset(dir.Rva, out var at)) return;
        for (; ; at += 20)
        {
            uint lookup = pe.U32(at), name = pe.U32(at + 12), thunks = pe.U32(at + 16);
            if (name == 0 && thunks == 0 && lookup == 0) break;
            var import = new NativeImport { Module = pe.String(name) };
            ReadThunks(pe, lookup != 0 ? lookup : thunks, import);
            image.Imports.Add(import);
        }
    }

    private static void ReadDelayImports(Pe pe, NativePeImage image)
    {
        var dir = pe.Directory(13);
        if (dir.Rva == 0 || !pe.TryOffset(dir.Rva, out var at)) return;
        for (; ; at += 32)
        {
            uint attributes = pe.U32(at), name = pe.U32(at + 4), names = pe.U32(at + 16);
            if (name == 0 && names == 0) break;
            // Attribute bit 0 clear marks the old layout, whose fields are addresses, not RVAs.
            if ((attributes & 1) == 0) { name = (uint)(name - pe.ImageBase); names = (uint)(names - pe.ImageBase); }
            var import = new NativeImport { Module = pe.String(name), Delayed = true };
            ReadThunks(pe, names, import);
            image.Imports.Add(import);
        }
    }

    private static void ReadThunks(Pe pe, uint rva, NativeImport import)
    {
        if (rva == 0 || !pe.TryOffset(rva, out var at)) return;
        int size = pe.Is64 ? 8 : 4;
        for (; ; at += size)
        {
            ulong thunk = pe.Is64 ? pe.U64(at) : pe.U32(at);
            if (thunk == 0) break;
            bool byOrdinal = pe.Is64 ? (thunk & 0x8000000000000000UL) != 0 : (thunk & 0x80000000UL) != 0;
            if (byOrdinal) import.Symbols.Add("#" + (thunk & 0xFFFF));
            else import.Symbols.Add(pe.String((uint)(thunk & 0x7FFFFFFF) + 2));
        }
    }

    private static void ReadExports(Pe pe, NativePeImage image)
    {
        var dir = pe.Directory(0);
        if (dir.Rva == 0 || !pe.TryOffset(dir.Rva, out var at)) return;
        uint ordinalBase = pe.U32(at + 16), functions = pe.U32(at + 20), names = pe.U32(at + 24);
        uint functionTable = pe.U32(at + 28), nameTable = pe.U32(at + 32);
        if (functions > 0 && pe.TryOffset(functionTable, out var f))
            for (uint i = 0; i < functions; i++)
                if (pe.U32(f + (int)(i * 4)) != 0) image.Exports.Add("#" + (ordinalBase + i));
        if (names > 0 && pe.TryOffset(nameTable, out var n))
            for (uint i = 0; i < names; i++)
                image.Exports.Add(pe.String(pe.U32(n + (int)(i * 4))));
    }

    /// <summary>Bounds-checked view of the headers and sections of one PE image.</summary>
    private sealed class Pe
    {
        private readonly byte[] data;
        private readonly int optional, sections, sectionCount;

        public Pe(byte[] bytes)
        {
            data = bytes;
            if (bytes.Length < 0x40 || bytes[0] != 'M' || bytes[1] != 'Z') throw new InvalidDataException("不是有效的 PE 文件（缺少 MZ 头）。");
            int header = (int)U32(0x3C);
            if (header < 0 || header + 24 > bytes.Length || U32(header) != 0x00004550) throw new InvalidDataException("不是有效的 PE 文件（缺少 PE 签名）。");
            Machine = U16(header + 4);
            sectionCount = U16(header + 6);
            optional = header + 24;
            sections = optional + U16(header + 20);
            if (sections > bytes.Length) throw new InvalidDataException("PE 头不完整。");
            ushort magic = U16(optional);
            if (magic != 0x10B && magic != 0x20B) throw new InvalidDataException("PE 可选头无效。");
            Is64 = magic == 0x20B;
            ImageBase = Is64 ? U64(optional + 24) : U32(optional + 28);
        }

        public ushort Machine { get; }
        public bool Is64 { get; }
        public ulong ImageBase { get; }

        public (uint Rva, uint Size) Directory(int index)
        {
            int count = (int)U32(optional + (Is64 ? 108 : 92));
            if (index >= count) return (0, 0);
            int at = optional + (Is64 ? 112 : 96) + index * 8;
            if (at + 8 > sections) return (0, 0);
            return (U32(at), U32(at + 4));
        }

        public bool TryOffset(uint rva, out int offset)
        {
            for (int i = 0; i < sectionCount; i++)
            {
                int s = sections + i * 40;
                uint size = Math.Max(U32(s + 8), U32(s + 16)), va = U32(s + 12), raw = U32(s + 20);
                if (rva >= va && rva < va + size)
                {
                    long at = (long)rva - va + raw;
                    offset = (int)at;
                    return at >= 0 && at < data.Length;
                }
            }
            offset = 0;
            return false;
        }

        public string String(uint rva)
        {
            if (!TryOffset(rva, out var at)) throw new InvalidDataException("PE 名称表位置无效。");
            int end = at;
            while (end < data.Length && data[end] != 0) end++;
            return Encoding.ASCII.GetString(data, at, end - at);
        }

        public ushort U16(int at) => at >= 0 && at + 2 <= data.Length ? BitConverter.ToUInt16(data, at) : throw Truncated();
        public uint U32(int at) => at >= 0 && at + 4 <= data.Length ? BitConverter.ToUInt32(data, at) : throw Truncated();
        public ulong U64(int at) => at >= 0 && at + 8 <= data.Length ? BitConverter.ToUInt64(data, at) : throw Truncated();
        private static Exception Truncated() => new InvalidDataException("PE 文件不完整。");
    }
}
