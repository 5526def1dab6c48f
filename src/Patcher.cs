/*
 * Applies a manifest-driven patch to data.xp3 in the program's folder. It checks the archive's
 * size and index position, inflates the index, and finds each named entry. It rewrites the entry's
 * sizes, data offset and checksum in the index, appends the replacement blobs, then appends a
 * recompressed index and repoints the header at it. Each failed check prints one word and stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

internal class Patcher
{
    private static void Main()
    {
        string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        string xp3p = Path.Combine(dir, "data.xp3");
        string man = Path.Combine(dir, "patch", "manifest.txt");
        // Results are reported only as console words such as MISSING or OK, not as an exit code.
        if (!File.Exists(xp3p) || !File.Exists(man)) { Console.WriteLine("MISSING"); return; }
        string[] ml = File.ReadAllLines(man, Encoding.UTF8);
        // The manifest's first three lines are the expected archive size, the expected index
        // offset and the number of entry lines that follow.
        long expectSize = long.Parse(ml[0]);
        long expectIndexAt = long.Parse(ml[1]);
        int count = int.Parse(ml[2]);
        if (ml.Length < 3 + count) { Console.WriteLine("MANIFEST"); return; }

        using (FileStream xp3 = new FileStream(xp3p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
            // A second run fails here, because a finished patch makes the archive longer.
            if (xp3.Length != expectSize) { Console.WriteLine("SIZE"); return; }
            xp3.Position = 32;
            long indexAt = ReadU64(xp3);
            if (indexAt != expectIndexAt) { Console.WriteLine("INDEX"); return; }
            xp3.Position = indexAt;
            // The packed index holds a flag byte of 1, the compressed length at bytes 1 to 8, the
            // inflated length at bytes 9 to 16, then zlib data from byte 17.
            byte[] packed = ReadExact(xp3, (int)(xp3.Length - indexAt));
            if (packed[0] != 1) { Console.WriteLine("FLAG"); return; }
            long clen = BitConverter.ToInt64(packed, 1);
            long ulen = BitConverter.ToInt64(packed, 9);
            byte[] index = ZlibDecompress(packed, 17, (int)clen);
            if (index.Length != ulen) { Console.WriteLine("INFLATE"); return; }

            var recs = Parse(index);
            long cur = xp3.Length;
            var add = new List<byte[]>();
            for (int k = 0; k < count; k++) {
                // Entry lines are tab-separated: name, plain size, stored size, checksum, segment
                // flags, and blob file name.
                string[] f = ml[3 + k].Split('\t');
                string name = f[0];
                long plain = long.Parse(f[1]);
                long arc = long.Parse(f[2]);
                uint adler = uint.Parse(f[3]);
                uint pflags = uint.Parse(f[4]);
                byte[] blob = File.ReadAllBytes(Path.Combine(dir, "patch", "blobs", f[5]));
                if (blob.Length != arc) { Console.WriteLine("BLOB"); return; }
                Rec r;
                if (!recs.TryGetValue(name, out r)) { Console.WriteLine("NAME"); return; }
                // The segment flags must match the manifest. An entry whose stored checksum
                // already equals the new one is refused.
                if (r.SegFlag != pflags || r.Adler == adler) { Console.WriteLine("SHAPE"); return; }
                PutU64(index, r.InfoOrg, (ulong)plain);
                PutU64(index, r.InfoArc, (ulong)arc);
                // Blobs are laid out in manifest order from the old end of file. For example, with
                // an old length of 5000 and blobs of 300 and 200 bytes, they start at 5000 and
                // 5300, and the new index lands at 5500.
                PutU64(index, r.SegStart, (ulong)cur);
                PutU64(index, r.SegOrg, (ulong)plain);
                PutU64(index, r.SegArc, (ulong)arc);
                PutU32(index, r.AdlerAt, adler);
                add.Add(blob);
                cur += blob.Length;
            }
            // Everything is appended, so the old index bytes stay in place after the new data.
            xp3.Position = xp3.Length;
            for (int k = 0; k < add.Count; k++) xp3.Write(add[k], 0, add[k].Length);
            long newIndexAt = xp3.Position;
            byte[] comp = ZlibCompress(index);
            byte[] newPacked = new byte[17 + comp.Length];
            newPacked[0] = 1; Buffer.BlockCopy(BitConverter.GetBytes((ulong)comp.Length), 0, newPacked, 1, 8);
            Buffer.BlockCopy(BitConverter.GetBytes((ulong)index.Length), 0, newPacked, 9, 8);
            Buffer.BlockCopy(comp, 0, newPacked, 17, comp.Length);
            xp3.Write(newPacked, 0, newPacked.Length); xp3.Flush();
            // The header pointer is written last, after the new index is flushed. If the program
            // stops earlier, the header still points at the intact old index.
            xp3.Position = 32; xp3.Write(BitConverter.GetBytes((ulong)newIndexAt), 0, 8); xp3.Flush();
        }
        Console.WriteLine("OK " + count);
    }

    /// <summary>
    /// These are byte offsets into the inflated index for fields patched in place, plus the segment
    /// flags and checksum read from it.
    /// </summary>
    private class Rec { public int InfoOrg, InfoArc, SegStart, SegOrg, SegArc, AdlerAt; public uint SegFlag, Adler; }

    /// <summary>
    /// Walks top-level chunks, each with a 4-byte tag and an 8-byte length, and then the sub-chunks
    /// inside them. Only the first two tag bytes are checked. A later segment chunk overwrites an
    /// earlier one's offsets. A repeated name keeps the last record, and a chunk without an info
    /// sub-chunk is dropped.
    /// </summary>
    private static Dictionary<string, Rec> Parse(byte[] blob)
    {
        Dictionary<string, Rec> map = new Dictionary<string, Rec>();
        int p = 0;
        while (p + 12 <= blob.Length) {
            if (blob[p] != 'F' || blob[p + 1] != 'i') throw new InvalidDataException("tag");
            long flen = BitConverter.ToInt64(blob, p + 4);
            int fb = p + 12;
            int q = 0;
            Rec r = new Rec();
            string name = null;
            while (q + 12 <= flen) {
                int e = fb + q;
                long elen = BitConverter.ToInt64(blob, e + 4);
                int eb = e + 12;
                if (blob[e] == 'i' && blob[e + 1] == 'n') {
                    // The name length counts UTF-16 code units, so the byte count is doubled.
                    int nlen = BitConverter.ToUInt16(blob, eb + 20);
                    name = Encoding.Unicode.GetString(blob, eb + 22, nlen * 2);
                    r.InfoOrg = eb + 4; r.InfoArc = eb + 12;
                } else if (blob[e] == 's' && blob[e + 1] == 'e') {
                    r.SegFlag = BitConverter.ToUInt32(blob, eb);
                    r.SegStart = eb + 4; r.SegOrg = eb + 12; r.SegArc = eb + 20;
                } else if (blob[e] == 'a' && blob[e + 1] == 'd') {
                    r.Adler = BitConverter.ToUInt32(blob, eb); r.AdlerAt = eb;
                }
                q += 12 + (int)elen;
            }
            if (name != null) map[name] = r;
            p = fb + (int)flen;
        }
        return map;
    }

    private static byte[] ZlibDecompress(byte[] src, int offset, int length)
    {
        // Skips the 2-byte zlib header and leaves out the 4-byte Adler-32 trailer. For a length of
        // 100, the deflate data is read from offset+2 for 94 bytes.
        using (MemoryStream ms = new MemoryStream(src, offset + 2, length - 6))
        using (DeflateStream d = new DeflateStream(ms, CompressionMode.Decompress))
        using (MemoryStream o = new MemoryStream()) {
            d.CopyTo(o);
            return o.ToArray();
        }
    }

    private static byte[] ZlibCompress(byte[] data)
    {
        using (MemoryStream o = new MemoryStream()) {
            o.WriteByte(0x78); o.WriteByte(0xDA);
            // leaveOpen keeps the outer stream usable for the trailer. Disposing the deflater
            // flushes its final block first.
            using (DeflateStream d = new DeflateStream(o, CompressionMode.Compress, true)) {
                d.Write(data, 0, data.Length);
            }
            uint a = Adler(data);
            // zlib stores the Adler-32 of the uncompressed data big-endian.
            o.WriteByte((byte)(a >> 24)); o.WriteByte((byte)(a >> 16));
            o.WriteByte((byte)(a >> 8)); o.WriteByte((byte)a);
            return o.ToArray();
        }
    }

    private static uint Adler(byte[] data)
    {
        uint a = 1, b = 0;
        // Reducing modulo 65521 after every byte keeps both sums small enough that they cannot
        // overflow.
        for (int i = 0; i < data.Length; i++) { a = (a + data[i]) % 65521; b = (b + a) % 65521; }
        return unchecked((b << 16) | a);
    }

    private static long ReadU64(Stream s) { return BitConverter.ToInt64(ReadExact(s, 8), 0); }

    private static byte[] ReadExact(Stream s, int n)
    {
        byte[] b = new byte[n];
        int o = 0;
        while (o < n) {
            int r = s.Read(b, o, n - o);
            // A stream that ends before n bytes arrive throws instead of returning a short buffer.
            if (r <= 0) throw new EndOfStreamException();
            o += r;
        }
        return b;
    }

    private static void PutU64(byte[] b, int at, ulong v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, at, 8); }
    private static void PutU32(byte[] b, int at, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, at, 4); }
}
