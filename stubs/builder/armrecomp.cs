// Stand-in for the builder payload's ARM-to-C translator (armrecomp.exe --so LIB --out DIR). It
// writes each function of an ELF32 little-endian ARM library as C in the translator's shape: the
// prologue the setup program patches, branches inside the function as goto, branches and calls to
// other functions as C calls, BX LR as return, every other word as a comment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Asphalt5Setup {
    /// <summary>Traduttore ARM-C sostitutivo del pacchetto builder.</summary>
    internal static class ArmRecomp {
        static int Main(string[] args) {
            string so = "", outDir = "";
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--so") so = args[++i];
                else if (args[i] == "--out") outDir = args[++i];
            }
            byte[] elf = File.Exists(so) ? File.ReadAllBytes(so) : new byte[0];
            if (elf.Length < 52 || elf[0] != 0x7f || elf[1] != 'E' || elf[2] != 'L' || elf[3] != 'F'
                || elf[4] != 1 || elf[5] != 1 || U16(elf, 18) != 40) {
                Console.Error.WriteLine("Not an ELF32 little-endian ARM library: " + so);
                return 1;
            }

            // Functions by address; a symbol in both .symtab and .dynsym is taken once.
            var code = new SortedDictionary<uint, uint[]>();
            var names = new Dictionary<uint, string>();
            int shoff = (int)U32(elf, 32), shentsize = U16(elf, 46), shnum = U16(elf, 48);
            for (int s = 0; s < shnum; s++) {
                int sh = shoff + s * shentsize;
                uint type = U32(elf, sh + 4);
                if (type != 2 && type != 11) continue;   // SHT_SYMTAB, SHT_DYNSYM
                int symOff = (int)U32(elf, sh + 16), symEnd = symOff + (int)U32(elf, sh + 20);
                int strOff = (int)U32(elf, shoff + (int)U32(elf, sh + 24) * shentsize + 16);
                for (int p = symOff; p + 16 <= symEnd; p += 16) {
                    int shndx = U16(elf, p + 14);
                    if ((elf[p + 12] & 0xf) != 2 || shndx == 0 || shndx >= shnum) continue;   // STT_FUNC
                    uint addr = U32(elf, p + 4) & ~1u;   // Thumb bit
                    if (code.ContainsKey(addr)) continue;
                    int sec = shoff + shndx * shentsize;
                    int at = (int)(U32(elf, sec + 16) + addr - U32(elf, sec + 12));
                    var words = new uint[U32(elf, p + 8) / 4];
                    for (int w = 0; w < words.Length; w++) words[w] = U32(elf, at + 4 * w);
                    code[addr] = words;
                    int name = strOff + (int)U32(elf, p), end = Array.IndexOf(elf, (byte)0, name);
                    names[addr] = Encoding.ASCII.GetString(elf, name, end - name);
                }
            }

            var header = new StringBuilder("#include \"recomp.h\"\n\n");
            var c = new StringBuilder("#include \"functions.h\"\n");
            foreach (var fn in code) {
                header.Append("void fn_" + fn.Key.ToString("x8") + "(CPU *cpu);\n");
                Translate(c, fn.Key, fn.Value, names[fn.Key], code);
            }
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "functions.h"), header.ToString());
            File.WriteAllText(Path.Combine(outDir, "functions_0.c"), c.ToString());
            return 0;
        }

        static void Translate(StringBuilder c, uint start, uint[] words, string name,
                              SortedDictionary<uint, uint[]> code) {
            uint end = start + 4 * (uint)words.Length;
            var labels = new HashSet<uint>();
            for (int i = 0; i < words.Length; i++) {
                uint t = Target(start + 4 * (uint)i, words[i]);
                if (words[i] >> 24 == 0xEA && t >= start && t < end) labels.Add(t);
            }
            c.Append("\n/* " + name + " */\nvoid fn_" + start.ToString("x8") + "(CPU *cpu)\n{\n" +
                     "    const uint32_t entry_lr = cpu->r[14];\n" +
                     "    uint32_t shc = 0; (void)shc; (void)entry_lr;\n");
            for (int i = 0; i < words.Length; i++) {
                uint a = start + 4 * (uint)i, w = words[i], t = Target(a, w);
                string x = t.ToString("x8");
                if (labels.Contains(a)) c.Append("L_" + a.ToString("x8") + ":;\n");
                if (w >> 24 == 0xEA && t >= start && t < end) c.Append("    goto L_" + x + ";\n");
                else if (w >> 24 == 0xEA && code.ContainsKey(t)) c.Append("    {\n        return fn_" + x + "(cpu);\n    }\n");
                else if (w >> 24 == 0xEB && code.ContainsKey(t)) c.Append("    fn_" + x + "(cpu);\n");
                else if (w == 0xE12FFF1E) c.Append("    return;\n");
                else c.Append("    /* " + a.ToString("x8") + ": " + w.ToString("x8") + " */\n");
            }
            c.Append("}\n");
        }

        // Branch target: the address + 8 plus the sign-extended 24-bit word offset.
        static uint Target(uint address, uint word) {
            return address + 8 + (uint)(((int)(word << 8)) >> 6);
        }

        static int U16(byte[] b, int at) { return BitConverter.ToUInt16(b, at); }

        static uint U32(byte[] b, int at) { return BitConverter.ToUInt32(b, at); }
    }
}
