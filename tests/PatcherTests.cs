using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class PatcherTests
{
    // The archive's entries: name, plain data and segment flags (1 zlib, 0 stored).
    private static readonly (string n, byte[] p, uint fl)[] Files = {
        ("a.txt", Encoding.UTF8.GetBytes("first entry, compressed, first entry"), 1),
        ("b.bin", new byte[] { 1, 2, 3, 4, 5 }, 0),
        ("画像/é.png", Encoding.UTF8.GetBytes("third entry"), 0),
    };
    private static readonly byte[] New = Encoding.UTF8.GetBytes("new data for a patched entry");

    [Fact]
    public void AppliesPatchAndKeepsOtherEntries()
    {
        string d = Dir();
        byte[] old = File.ReadAllBytes(Xp3(d));
        Manifest(d, 0, Line(d, "a.txt", New, 1), Line(d, "画像/é.png", New, 0));
        Assert.Equal("OK 2", Run(d));
        byte[] now = File.ReadAllBytes(Xp3(d));
        Assert.True(BitConverter.ToInt64(now, 32) > BitConverter.ToInt64(old, 32));
        byte[] z = Z(New);
        Assert.Equal((New.Length, z.Length, old.Length, Adler(New), Convert.ToHexString(z)), Rec(now, "a.txt"));
        Assert.Equal((New.Length, New.Length, old.Length + z.Length, Adler(New), Convert.ToHexString(New)), Rec(now, "画像/é.png"));
        Assert.Equal(Rec(old, "b.bin"), Rec(now, "b.bin"));
        Directory.Delete(d, true);
    }

    [Fact]
    public void RefusesAndLeavesArchiveAsItWas()
    {
        Refused("MISSING", d => { });
        Refused("SIZE", d => Manifest(d, 1, Line(d, "a.txt", New, 1)));
        Refused("NAME", d => Manifest(d, 0, Line(d, "c.txt", New, 1)));
        Refused("BLOB", d => Manifest(d, 0, Line(d, "a.txt", New, 1, 1)));
        Refused("SHAPE", d => Manifest(d, 0, Line(d, "a.txt", Files[0].p, 1)));
    }

    private static void Refused(string word, Action<string> patch)
    {
        string d = Dir();
        patch(d);
        byte[] before = File.ReadAllBytes(Xp3(d));
        Assert.Equal(word, Run(d));
        Assert.Equal(before, File.ReadAllBytes(Xp3(d)));
        Directory.Delete(d, true);
    }

    // A fresh folder holding the program and a data.xp3: a 40-byte header whose index pointer is
    // at offset 32, the entries' data, then the flag byte, both lengths and the zlib index.
    private static string Dir()
    {
        string d = Directory.CreateTempSubdirectory().FullName;
        foreach (string f in new[] { "Patcher.dll", "Patcher.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(d, f));
        var o = new MemoryStream();
        o.Write(new byte[40]);
        byte[] idx = Bytes(w => {
            foreach (var (n, p, fl) in Files) {
                byte[] s = fl == 1 ? Z(p) : p;
                Chunk(w, "File", Bytes(f => {
                    Chunk(f, "info", Bytes(i => { i.Write(0u); i.Write((long)p.Length); i.Write((long)s.Length); i.Write((ushort)n.Length); i.Write(Encoding.Unicode.GetBytes(n)); }));
                    Chunk(f, "segm", Bytes(g => { g.Write(fl); g.Write(o.Position); g.Write((long)p.Length); g.Write((long)s.Length); }));
                    Chunk(f, "adlr", BitConverter.GetBytes(Adler(p)));
                }));
                o.Write(s);
            }
        });
        long at = o.Position;
        byte[] z = Z(idx);
        o.Write(Bytes(w => { w.Write((byte)1); w.Write((long)z.Length); w.Write((long)idx.Length); w.Write(z); }));
        o.Position = 32; o.Write(BitConverter.GetBytes(at));
        File.WriteAllBytes(Xp3(d), o.ToArray());
        return d;
    }

    // Writes the blob for new plain data p, short by cut bytes, and returns its manifest line.
    private static string Line(string d, string name, byte[] p, uint fl, int cut = 0)
    {
        byte[] b = fl == 1 ? Z(p) : p;
        string f = Path.GetRandomFileName();
        Directory.CreateDirectory(Path.Combine(d, "patch", "blobs"));
        File.WriteAllBytes(Path.Combine(d, "patch", "blobs", f), b[..(b.Length - cut)]);
        return $"{name}\t{p.Length}\t{b.Length}\t{Adler(p)}\t{fl}\t{f}";
    }

    // Line 1 is the archive's size plus extra.
    private static void Manifest(string d, long extra, params string[] lines)
    {
        byte[] a = File.ReadAllBytes(Xp3(d));
        File.WriteAllLines(Path.Combine(d, "patch", "manifest.txt"),
            new[] { (a.Length + extra).ToString(), BitConverter.ToInt64(a, 32).ToString(), lines.Length.ToString() }.Concat(lines));
    }

    private static string Run(string d)
    {
        var ps = new ProcessStartInfo("dotnet", Path.Combine(d, "Patcher.dll")) { RedirectStandardOutput = true };
        using var p = Process.Start(ps);
        string s = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return s.Trim();
    }

    // The record of name in the index that the header points at: plain and stored size, segment
    // start, Adler-32 and the stored bytes at that start.
    private static (long, long, long, uint, string) Rec(byte[] a, string name)
    {
        int at = (int)BitConverter.ToInt64(a, 32);
        var o = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(a, at + 17, a.Length - at - 17), CompressionMode.Decompress)) z.CopyTo(o);
        byte[] idx = o.ToArray(), nb = Encoding.Unicode.GetBytes(name);
        int n = idx.AsSpan().IndexOf(nb), e = n + nb.Length;
        long start = BitConverter.ToInt64(idx, e + 16), arc = BitConverter.ToInt64(idx, e + 32);
        return (BitConverter.ToInt64(idx, n - 18), arc, start, BitConverter.ToUInt32(idx, e + 52), Convert.ToHexString(a, (int)start, (int)arc));
    }

    private static string Xp3(string d) => Path.Combine(d, "data.xp3");

    private static byte[] Bytes(Action<BinaryWriter> f)
    {
        var m = new MemoryStream();
        using (var w = new BinaryWriter(m)) f(w);
        return m.ToArray();
    }

    private static void Chunk(BinaryWriter w, string tag, byte[] body) { w.Write(Encoding.ASCII.GetBytes(tag)); w.Write((long)body.Length); w.Write(body); }

    private static byte[] Z(byte[] p)
    {
        var m = new MemoryStream();
        using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(p);
        return m.ToArray();
    }

    private static uint Adler(byte[] p)
    {
        uint a = 1, b = 0;
        foreach (byte x in p) { a = (a + x) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }
}
