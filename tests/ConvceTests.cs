using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built convce.exe under mono, the way its users run it, in a fresh folder per test.
public class ConvceTests : IDisposable
{
    static readonly DirectoryInfo Config = new DirectoryInfo(AppContext.BaseDirectory).Parent; // tests/bin/<Configuration>
    static readonly string Root = Config.Parent.Parent.Parent.FullName;
    static readonly string Exe = Path.Combine(Root, "src", "bin", Config.Name, "net48", "convce.exe");

    readonly string dir = Directory.CreateTempSubdirectory("convce").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    string[] Files() => Directory.GetFiles(dir);

    void Palette()
    {
        File.Copy(Path.Combine(Root, "examples", "16colour.pal"), Path.Combine(dir, "pal"));
    }

    // A 24bpp bottom-up BMP whose pixel at (x, y) has the colour rgb(x, y) gives.
    void Bmp(string name, int w, int h, Func<int, int, int[]> rgb)
    {
        int stride = (w * 3 + 3) & ~3;
        var b = new byte[54 + stride * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        BitConverter.GetBytes(b.Length).CopyTo(b, 2);
        BitConverter.GetBytes(54).CopyTo(b, 10);
        BitConverter.GetBytes(40).CopyTo(b, 14);
        BitConverter.GetBytes(w).CopyTo(b, 18);
        BitConverter.GetBytes(h).CopyTo(b, 22);
        b[26] = 1; b[28] = 24;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int[] c = rgb(x, y);
                int o = 54 + (h - 1 - y) * stride + x * 3;
                b[o] = (byte)c[2]; b[o + 1] = (byte)c[1]; b[o + 2] = (byte)c[0];
            }
        File.WriteAllBytes(Path.Combine(dir, name), b);
    }

    [Theory]
    [InlineData]
    [InlineData("-x", "pal", "8", "8", "img.bmp", "out.asm")]
    [InlineData("-a", "pal", "8", "8", "img.bmp")]
    public void WrongArgumentsPrintTheUsageScreen(params string[] args)
    {
        Palette();
        Bmp("img.bmp", 8, 8, (x, y) => new[] { 0, 0, 0 });
        Assert.Contains("Usage: convce.exe -switch <palfile>", Run(args));
        Assert.Equal(2, Files().Length);
    }

    [Fact]
    public void MissingImageIsReported()
    {
        Palette();
        Assert.Contains("ERROR: Input file does not exist.", Run("-a", "pal", "8", "8", "img.bmp", "out.asm"));
        Assert.Single(Files());
    }

    [Fact]
    public void MissingPaletteIsReported()
    {
        Bmp("img.bmp", 8, 8, (x, y) => new[] { 0, 0, 0 });
        Assert.Contains("ERROR: Invalid palette file.", Run("-a", "pal", "8", "8", "img.bmp", "out.asm"));
        Assert.Single(Files());
    }
}
