using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FO3Launcher
{
    /// <summary>
    /// Updates localized text entries inside BIg4 archives without moving any
    /// existing data. The entry table keeps its exact size and record order;
    /// only the offset, size and encoded name inside a record are patched.
    ///
    /// Same-size replacements are copied into the existing slots in place.
    /// Different-size replacements are appended at the end of the archive
    /// (aligned to 2KB) and the table is rewritten with the new offset/size for
    /// those entries, so no other entry has to move.
    ///
    /// Update and ReplaceRaw throw on failure; the caller decides how to degrade.
    /// </summary>
    internal static class BigLocale
    {
        private const uint Key = 0x2938FA72;

        /// <summary>
        /// One entry as it sits in the table, with the table position of its
        /// record so retargeting can patch name/offset/size in place.
        /// </summary>
        private readonly record struct BigEntry(int Pos, string Name, int Offset, int Size, int USize);

        public static void Update(string path, IReadOnlyDictionary<string, byte[]> files)
        {
            // Back up the first time only; never overwrite an existing backup.
            var backup = path + ".bak-lang";
            // An existing backup is kept, so a later restore goes back to the state when it was
            // first made, not the state at this call.
            if (!File.Exists(backup)) File.Copy(path, backup);

            var written = false;
            try
            {
                var entries = Walk(ReadTable(path));
                var inPlace = new List<(BigEntry e, byte[] data)>();
                var toAppend = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var kv in files)
                {
                    // A missing name yields a default struct whose Name is null. With duplicate
                    // names, the first match wins.
                    var e = entries.FirstOrDefault(x => x.Name == kv.Key);
                    if (e.Name == null) throw new InvalidDataException($"missing entry {kv.Key}");
                    if (e.USize != 0) throw new InvalidDataException($"{kv.Key} is compressed");
                    if (!StartsWithLocale(path, e)) throw new InvalidDataException($"{kv.Key} is not a [LOCALE] file");
                    if (e.Size == kv.Value.Length) inPlace.Add((e, kv.Value));
                    else toAppend[kv.Key] = kv.Value;
                }
                // The flag is set before any write, so a failure during or after writing restores
                // the backup. Validation failures above throw with the archive untouched.
                if (inPlace.Count > 0) { written = true; OverwriteSameSize(path, inPlace); }
                if (toAppend.Count > 0) { written = true; AppendAndRetarget(path, toAppend); }
                // Verification re-reads each entry through the rewritten table, which also checks
                // that the table points to the new data.
                foreach (var kv in files)
                    if (!Read(path, kv.Key).AsSpan().SequenceEqual(kv.Value))
                        throw new InvalidDataException($"verify failed for {kv.Key}");
            }
            catch
            {
                if (written)
                {
                    try { if (File.Exists(backup)) File.Copy(backup, path, true); }
                    catch { }
                }
                throw;
            }
        }

        public static void ReplaceRaw(string path, IReadOnlyDictionary<string, byte[]> files)
        {
            var backup = path + ".bak-lang";
            if (!File.Exists(backup)) File.Copy(path, backup);

            var written = false;
            try
            {
                var entries = Walk(ReadTable(path));
                var toAppend = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var kv in files)
                {
                    var e = entries.FirstOrDefault(x => x.Name == kv.Key);
                    if (e.Name == null) throw new InvalidDataException($"missing entry {kv.Key}");
                    // Compressed entries are always appended, because their stored bytes are not
                    // comparable to the raw data.
                    if (e.USize != 0 || !Read(path, kv.Key).AsSpan().SequenceEqual(kv.Value))
                        toAppend[kv.Key] = kv.Value;
                }
                // When nothing differs, nothing is written, though a backup may already have been
                // made.
                if (toAppend.Count == 0) return;
                written = true;
                AppendAndRetarget(path, toAppend);
                foreach (var kv in toAppend)
                    if (!Read(path, kv.Key).AsSpan().SequenceEqual(kv.Value))
                        throw new InvalidDataException($"verify failed for {kv.Key}");
            }
            catch
            {
                if (written)
                {
                    try { if (File.Exists(backup)) File.Copy(backup, path, true); }
                    catch { }
                }
                throw;
            }
        }


        /// <summary>Reads the stored bytes of one entry by name (for verification/tests).</summary>
        public static byte[] Read(string path, string name)
        {
            var e = Walk(ReadTable(path)).FirstOrDefault(x => x.Name == name);
            if (e.Name == null) throw new InvalidDataException($"missing entry {name}");
            using var fs = File.OpenRead(path);
            fs.Position = e.Offset;
            var data = new byte[e.Size];
            fs.ReadExactly(data);
            return data;
        }

        /// <summary>Reads one <b>uncompressed</b> entry's stored bytes (at least 1KB), or null
        /// when absent, compressed, too small or unreadable. Never throws.</summary>
        public static byte[]? TryReadStored(string path, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                var e = Walk(ReadTable(path)).FirstOrDefault(x => x.Name == name);
                if (e.Name == null || e.USize != 0 || e.Size < 1024) return null;
                using var fs = File.OpenRead(path);
                // Read does no bounds check; here an out-of-range entry returns null instead of
                // throwing. The long cast avoids int overflow.
                if (e.Offset < 0 || (long)e.Offset + e.Size > fs.Length) return null;
                fs.Position = e.Offset;
                var data = new byte[e.Size];
                fs.ReadExactly(data);
                return data;
            }
            catch { return null; }
        }

        // Locale files begin with "[LOCALE]\r\n".
        private static bool StartsWithLocale(string path, BigEntry entry)
        {
            using var fs = File.OpenRead(path);
            fs.Position = entry.Offset;
            // An entry shorter than 10 bytes cannot hold the marker and returns false.
            var hdr = new byte[Math.Min(10, entry.Size)];
            return fs.Read(hdr, 0, hdr.Length) == hdr.Length
                && hdr.AsSpan().StartsWith("[LOCALE]\r\n"u8);
        }

        // In place: rewrite the entry's own data slot. Read-before-write so
        // already-correct entries are not rewritten.
        private static void OverwriteSameSize(string path, List<(BigEntry e, byte[] data)> items)
        {
            using var w = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            foreach (var (e, data) in items)
            {
                w.Position = e.Offset;
                var cur = new byte[e.Size];
                w.ReadExactly(cur);
                // A slot that already holds the data is left unwritten.
                if (!cur.AsSpan().SequenceEqual(data))
                {
                    w.Position = e.Offset;
                    w.Write(data);
                }
            }
        }

        // Append the new data at the file tail (aligned to 2KB) and rewrite the
        // records of the affected entries to point there. Every other record is
        // untouched, and the table keeps its exact size, so the archive header
        // and all the other entries stay valid in place.
        private static void AppendAndRetarget(string path, Dictionary<string, byte[]> files)
        {
            var table = ReadTable(path);
            var entries = Walk(table);
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var end = fs.Length;
            var placed = new Dictionary<string, (int offset, int size)>(StringComparer.Ordinal);
            foreach (var kv in files)
            {
                // Each appended entry starts at the next 2KB boundary after the previous one. For
                // example, end = 5000 gives (7047 / 2048) * 2048 = 6144.
                int offset = (int)(((end + 2047) / 2048) * 2048);
                fs.Position = offset;
                fs.Write(kv.Value);
                end = offset + kv.Value.Length;
                placed[kv.Key] = (offset, kv.Value.Length);
            }
            foreach (var e in entries)
            {
                if (!placed.TryGetValue(e.Name, out var p)) continue;
                PutBe(table, e.Pos, Enc((uint)p.offset));
                PutBe(table, e.Pos + 4, Enc((uint)p.size));
                // A zero third field marks the entry as uncompressed, so Read returns the appended
                // bytes as they are.
                PutBe(table, e.Pos + 8, Enc(0));
                // The size changed, so the name is re-encoded with the new size's low byte.
                // Otherwise Walk would decode a different name and the entry could no longer be
                // found.
                var nb = Encoding.Latin1.GetBytes(e.Name);   // name obfuscation keyed by the new size's low byte
                int xk = p.size & 255;
                for (int i = 0; i < nb.Length; i++)
                {
                    int x = nb[i] ^ xk;
                    table[e.Pos + 16 + i] = (byte)(((x << 4) | (x >> 4)) & 0xFF);
                    xk = ((x != 0 ? x : (p.size & 255)) - 102) & 0xFF;
                }
                // Only the first record with a given name is retargeted. Any names left over were
                // never found in the table.
                placed.Remove(e.Name);
            }
            // This throw comes after data has been appended; Update and ReplaceRaw restore the
            // backup in that case.
            if (placed.Count > 0) throw new InvalidDataException("not in archive: " + string.Join(",", placed.Keys));
            var newSize = (uint)end;                         // header fileSize
            // The header file size is stored as a plain little-endian u32, unlike the encoded
            // big-endian table fields.
            table[4] = (byte)newSize; table[5] = (byte)(newSize >> 8);
            table[6] = (byte)(newSize >> 16); table[7] = (byte)(newSize >> 24);
            // The table keeps its length, so writing it back at 0 leaves every entry's data where
            // it was.
            fs.Position = 0;
            fs.Write(table, 0, table.Length);
            fs.Flush();
        }

        // Reads the archive header and entry table: the first headerSize bytes of the file.
        private static byte[] ReadTable(string path)
        {
            // Header peek first and bounded: headerSize is an encoded u32be at 12..16 and caps how much we ever allocate.
            using var fs = File.OpenRead(path);
            var hdr = new byte[16];
            if (fs.Read(hdr, 0, 16) != 16 || hdr[0] != (byte)'B' || hdr[1] != (byte)'I'
                || hdr[2] != (byte)'g' || hdr[3] != (byte)'4')
                throw new InvalidDataException("not a BIg4 archive");
            // headerSize covers the header plus the whole entry table, and is capped before
            // allocating.
            var headerSize = (int)Dec(Be(hdr, 12));          // headerSize, be@12
            if (headerSize < 16 || headerSize > 8_000_000) throw new InvalidDataException("bad BIg4 header");
            fs.Position = 0;
            var data = new byte[headerSize];
            fs.ReadExactly(data);
            return data;
        }

        private static List<BigEntry> Walk(byte[] table)
        {
            int count = (int)Dec(Be(table, 8));              // entryCount, be@8
            if (count < 0 || count > 10_000) throw new InvalidDataException("bad BIg4 count");
            var list = new List<BigEntry>(count);
            // Records start after the 17-byte header prefix. Each record is four 4-byte fields,
            // the name, and one trailing byte, hence the step of 17 + nameLen.
            int pos = 17;
            for (int i = 0; i < count; i++)
            {
                uint offset = Dec(Be(table, pos));           // d field0
                uint size = Dec(Be(table, pos + 4));         // d field1
                uint usize = Dec(Be(table, pos + 8));        // d field2
                uint nameLen = Dec(Be(table, pos + 12));     // d field3
                // This check keeps the name inside the table bytes.
                if (nameLen > 4096 || (long)pos + 16 + nameLen > table.Length)
                    throw new InvalidDataException("bad BIg4 name");
                // The name key is the low byte of field1, the entry's size. A size of 0x1234 gives
                // the key 0x34, so changing a size means the name must be re-encoded.
                int m = (int)size & 0xFF;                    // name de-obfuscation key = low byte of field1
                var nb = new byte[nameLen];
                for (int j = 0; j < nameLen; j++)
                {
                    byte c = table[pos + 16 + j];
                    int x = ((c << 4) | (c >> 4)) & 0xFF;
                    nb[j] = (byte)(x ^ m);
                    m = ((x != 0 ? x : (int)(size & 0xFFu)) - 102) & 0xFF;
                }
                // AppendAndRetarget writes the offset at Pos and the size at Pos + 4 to match.
                list.Add(new BigEntry(pos, Encoding.Latin1.GetString(nb), (int)offset, (int)size, (int)usize));
                pos += 17 + (int)nameLen;
            }
            return list;
        }

        // Table field encoding: nibble swap, XOR with the key, bitwise NOT.
        private static uint NibSwap(uint x) => ((x << 4) & 0xF0F0F0F0u) | ((x >> 4) & 0x0F0F0F0Fu);
        /// <summary>
        /// NibSwap is its own inverse, so Dec(Enc(v)) == v for any v.
        /// </summary>
        private static uint Dec(uint x) => ~(NibSwap(x) ^ Key);
        private static uint Enc(uint v) => NibSwap(~v ^ Key);
        private static uint Be(byte[] b, int o) => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        private static void PutBe(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    }
}
