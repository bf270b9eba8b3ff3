/*
 * Builds synthetic APKs for the install tests. Functions324 and Functions337 give a camera
 * function plus leaf functions that are a single BX LR, placed at the addresses the installer
 * patches. Elf lays each function out in its own code section with a global function symbol,
 * followed by .symtab, .strtab and the section headers. Write zips that library with the res/raw
 * files and any extra entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Asphalt5Setup.Tests {
    /// <summary>APK di prova: una libreria ELF con le funzioni agli indirizzi che PatchGenerated cerca.</summary>
    internal static class TestApk {
        /// <summary>
        /// ARM encoding of BX LR, which the translator writes as return.
        /// </summary>
        public const uint BxLr = 0xE12FFF1E;
        /// <summary>
        /// Each res/raw entry's content is just its own name in ASCII.
        /// </summary>
        public static readonly string[] Raws = { "interface_menu.bsprite", "interface_menu_01.png",
            "font_menu.bsprite", "font_menu_01.png", "gameloft_logo_01.png", "installer_000.ogg" };

        public static string NewFolder() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>3.2.4: camera fn_00151c40 jumps to its hook label L_00151c7c, which tail-branches to fn_00151be0.</summary>
        public static SortedDictionary<uint, uint[]> Functions324() {
            // Word 0 branches to 0x151c7c, which is word 15 (0x151c40 + 15 * 4); words 1 to 14 are
            // MOV r0, r0; word 15 branches out to the leaf at 0x151be0.
            var camera = new uint[16];
            camera[0] = Branch(0x151c40, 0x151c7c);
            for (int i = 1; i < 15; i++) camera[i] = 0xE1A00000;
            camera[15] = Branch(0x151c7c, 0x151be0);
            return Functions(camera, 0x151c40, 0x151be0,
                0x153478, 0x1534f0, 0x153568, 0x154e38, 0x16e384, 0xd15b8, 0x97a04);
        }

        /// <summary>3.3.7: camera fn_0013d8c8 ends in a branch to its tail function fn_0013d760.</summary>
        public static SortedDictionary<uint, uint[]> Functions337() {
            // The branch is word 1, at 0x13d8c8 + 4.
            uint[] camera = { 0xE1A00000, Branch(0x13d8cc, 0x13d760) };
            return Functions(camera, 0x13d8c8, 0x13d760,
                0x13ef5c, 0x13efd4, 0x13f04c, 0x13f9d4, 0x15704c, 0xbde00, 0x82b08);
        }

        static SortedDictionary<uint, uint[]> Functions(uint[] camera, uint cameraAt, params uint[] leaves) {
            // Sorted by address, so Elf writes the code sections in address order.
            var fns = new SortedDictionary<uint, uint[]> { { cameraAt, camera } };
            foreach (uint at in leaves) fns[at] = new[] { BxLr };
            return fns;
        }

        static uint Branch(uint from, uint to) {
            // B encoding: offset (to - from - 8) / 4 in the low 24 bits. Example: 0x151c40 to
            // 0x151c7c gives 0x34 >> 2 = 0xD, so 0xEA00000D. Backward offsets wrap as uint, and
            // the mask keeps their two's-complement low 24 bits.
            return 0xEA000000 | (((to - from - 8) >> 2) & 0xFFFFFF);
        }

        /// <summary>Writes the APK: the library at soEntry (none when null), res/raw and one byte per extra entry.</summary>
        public static string Write(string dir, string soEntry, SortedDictionary<uint, uint[]> fns, params string[] extra) {
            string apk = Path.Combine(dir, "game.apk");
            using (ZipArchive z = ZipFile.Open(apk, ZipArchiveMode.Create)) {
                // A null soEntry leaves the library out, for the "does not contain" case.
                if (soEntry != null) Add(z, soEntry, Elf(fns));
                foreach (string raw in Raws) Add(z, "res/raw/" + raw, Encoding.ASCII.GetBytes(raw));
                // Extra names go in unchanged, so entries such as "../x" can be written.
                foreach (string e in extra) Add(z, e, new byte[] { 1 });
            }
            return apk;
        }

        static void Add(ZipArchive z, string name, byte[] data) {
            using (Stream s = z.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
        }

        /// <summary>ELF32 little-endian ARM: one code section per function, .symtab and .strtab.</summary>
        public static byte[] Elf(SortedDictionary<uint, uint[]> fns) {
            // One table holds both symbol and section names; byte 0 is the empty name, and str
            // returns the offset of each appended null-terminated string.
            var strings = new List<byte> { 0 };
            Func<string, uint> str = s => {
                uint at = (uint)strings.Count;
                strings.AddRange(Encoding.ASCII.GetBytes(s + "\0"));
                return at;
            };
            // With the leading zero byte these are offsets 1, 7 and 15.
            uint text = str(".text"), symtab = str(".symtab"), strtab = str(".strtab");
            var code = new List<byte>();
            // Symbol 0 is 16 zero bytes and section 0 is ten zero words, the null entries ELF
            // reserves.
            var syms = new List<byte>(new byte[16]);
            var sections = new List<uint[]> { new uint[10] };
            foreach (var fn in fns) {
                // Header fields: name, PROGBITS, ALLOC|EXECINSTR, load address = function address,
                // file offset after the 52-byte ELF header, size, link, info, align 4, entsize; a
                // reader finds a symbol's bytes at offset + address - section address.
                sections.Add(new uint[] { text, 1, 6, fn.Key, 52 + (uint)code.Count, (uint)fn.Value.Length * 4, 0, 0, 4, 0 });
                foreach (uint w in fn.Value) code.AddRange(BitConverter.GetBytes(w));
                // A 16-byte symbol: name offset ("f" plus hex address), value, size, info 0x12,
                // other 0, and the index of the section just added.
                syms.AddRange(BitConverter.GetBytes(str("f" + fn.Key.ToString("x"))));
                syms.AddRange(BitConverter.GetBytes(fn.Key));
                syms.AddRange(BitConverter.GetBytes((uint)fn.Value.Length * 4));
                syms.AddRange(new byte[] { 0x12, 0 });   // STB_GLOBAL, STT_FUNC
                syms.AddRange(BitConverter.GetBytes((ushort)(sections.Count - 1)));
            }
            uint symOff = 52 + (uint)code.Count, strOff = symOff + (uint)syms.Count;
            // sections.Count is read before the Add, so Count + 1 is the index of .strtab, added
            // next.
            sections.Add(new uint[] { symtab, 2, 0, 0, symOff, (uint)syms.Count, (uint)sections.Count + 1, 1, 4, 16 });
            sections.Add(new uint[] { strtab, 3, 0, 0, strOff, (uint)strings.Count, 0, 0, 1, 0 });
            // The section header table starts at the end of the strings rounded up to 4, e.g. 125
            // becomes 128.
            uint shOff = (strOff + (uint)strings.Count + 3) & ~3u;

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F', 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            // e_type 3 (shared object), e_machine 40 (ARM), version 1, no entry and no program
            // headers.
            bw.Write((ushort)3); bw.Write((ushort)40); bw.Write(1u); bw.Write(0u); bw.Write(0u); bw.Write(shOff);
            // 0x05000000 marks EABI version 5; shstrndx is the last section, .strtab, so section
            // names resolve from the same table.
            bw.Write(0x05000000u); bw.Write((ushort)52); bw.Write((ushort)0); bw.Write((ushort)0);
            bw.Write((ushort)40); bw.Write((ushort)sections.Count); bw.Write((ushort)(sections.Count - 1));
            bw.Write(code.ToArray()); bw.Write(syms.ToArray()); bw.Write(strings.ToArray());
            // Zero padding up to shOff.
            bw.Write(new byte[shOff - strOff - strings.Count]);
            foreach (uint[] sh in sections) foreach (uint v in sh) bw.Write(v);
            return ms.ToArray();
        }
    }
}
