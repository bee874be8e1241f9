/*
 * Runs the built converter end to end under mono against small BMPs and palettes written into a
 * temporary folder, then checks its console messages and the file it writes. Each test gets a
 * fresh folder from the field initialiser, which Dispose deletes. Palette and Bmp put the inputs
 * there, Run starts the program in that folder and returns its output, and Convert chains these
 * for an 8x4 fixture. Expected files are built with Text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built convce.exe under mono, the way its users run it, in a fresh folder per test.
public class ConvceTests : IDisposable
{
    static readonly DirectoryInfo Config = new DirectoryInfo(AppContext.BaseDirectory).Parent; // tests/bin/<Configuration>
    /// <summary>
    /// Going up bin and tests from the configuration folder reaches the root that holds both
    /// examples and src.
    /// </summary>
    static readonly string Root = Config.Parent.Parent.Parent.FullName;
    /// <summary>
    /// Config.Name picks the program built in the same configuration as these tests.
    /// </summary>
    static readonly string Exe = Path.Combine(Root, "src", "bin", Config.Name, "net48", "convce.exe");

    /// <summary>
    /// xUnit makes a new instance per test, so each test starts in an empty folder; the file-count
    /// checks rely on that.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("convce").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Run(params string[] args)
    {
        // Relative names passed as arguments, such as pal or out.asm, resolve inside the test
        // folder.
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Stdout is read to its end before stderr, so standard output comes first; tests only
        // search the text.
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
        // Rows are padded to a multiple of four bytes: width 8 stays at 24, width 2 goes from 6 to
        // 8.
        int stride = (w * 3 + 3) & ~3;
        // The 14-byte file header and 40-byte info header come before the pixels, hence offset 54.
        var b = new byte[54 + stride * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        BitConverter.GetBytes(b.Length).CopyTo(b, 2);
        BitConverter.GetBytes(54).CopyTo(b, 10);
        BitConverter.GetBytes(40).CopyTo(b, 14);
        BitConverter.GetBytes(w).CopyTo(b, 18);
        BitConverter.GetBytes(h).CopyTo(b, 22);
        // Besides the positive height, which marks the rows as bottom-up, this sets one plane and
        // 24 bits a pixel.
        b[26] = 1; b[28] = 24;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int[] c = rgb(x, y);
                // Picture row y is stored at h-1-y because the data runs bottom-up.
                int o = 54 + (h - 1 - y) * stride + x * 3;
                // Bytes go blue, green, red, the reverse of what rgb returns.
                b[o] = (byte)c[2]; b[o + 1] = (byte)c[1]; b[o + 2] = (byte)c[0];
            }
        File.WriteAllBytes(Path.Combine(dir, name), b);
    }

    // The 8x4 picture whose pixel (x, y) is palette entry (x + 8*y) mod 16, in 4x2 cells; returns the output file.
    string Convert(int bytes, string sw, string outfile, params string[] varname)
    {
        Palette();
        string[] pal = File.ReadAllLines(Path.Combine(dir, "pal"));
        // The first three palette lines are a header, so entry i is at index 3+i as
        // space-separated red, green, blue.
        Bmp("img.bmp", 8, 4, (x, y) => Array.ConvertAll(pal[3 + (x + 8 * y) % 16].Split(' '), int.Parse));
        // 4x2 cells cut the picture into four tiles. The program writes 16 bytes at 4bpp, two
        // pixels a byte, or 32 at 8bpp.
        Assert.Contains($"Success! {bytes} bytes written to output file", Run([sw, "pal", "4", "2", "img.bmp", outfile, .. varname]));
        return File.ReadAllText(Path.Combine(dir, outfile));
    }

    static string Text(params string[] lines) => string.Join("\r\n\t", lines);

    /// <summary>
    /// No arguments, an unknown switch, and -a without an output name.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("-x", "pal", "8", "8", "img.bmp", "out.asm")]
    [InlineData("-a", "pal", "8", "8", "img.bmp")]
    public void WrongArgumentsPrintTheUsageScreen(params string[] args)
    {
        Palette();
        Bmp("img.bmp", 8, 8, (x, y) => new[] { 0, 0, 0 });
        Assert.Contains("Usage: convce.exe -switch <palfile>", Run(args));
        // Only pal and img.bmp remain, so no output file was made.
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

    [Fact]
    public void AsmAt4bppPacksTwoPixelsAByte()
    {
        // Tile 0 holds entries 0-3 and 8-11, with the left pixel in the low nibble, so 0 and 1
        // give $10. Row 2 wraps back to entry 0, so tiles 2 and 3 repeat.
        Assert.Equal(Text("testData:", "; image data stored as 4bpp, optimised for half-res", "; (packed nibbles for fast pixel-doubling on copy)", "; ",
            "; tile 0", ".db $10,$32,", ".db $98,$BA,", "; tile 1", ".db $54,$76,", ".db $DC,$FE,",
            "; tile 2", ".db $10,$32,", ".db $98,$BA,", "; tile 3", ".db $54,$76,", ".db $DC,$FE"), Convert(16, "-a", "out.asm", "testData"));
    }

    [Fact]
    public void CAt4bppTakesItsLabelFromTheOutfile()
    {
        // With no variable name, the array takes the output file's name without its extension.
        Assert.Equal(Text("unsigned char arr[] = {", "// image data stored as 4bpp, optimised for half-res", "// (packed nibbles for fast pixel-doubling on copy)", "// ",
            "// tile 0", "0x10,0x32,", "0x98,0xBA,", "// tile 1", "0x54,0x76,", "0xDC,0xFE,",
            "// tile 2", "0x10,0x32,", "0x98,0xBA,", "// tile 3", "0x54,0x76,", "0xDC,0xFE") + "\r\n};\r\n", Convert(16, "-c", "arr.c"));
    }

    [Fact]
    public void AsmAt8bppWritesOneByteAPixel()
    {
        // At 8bpp each entry fills both nibbles, so 9 becomes $99.
        Assert.Equal(Text("testData:", "; image data stored as 8bpp, optimised for half-res", "; (pixel-doubled nibbles for fast copy)", "; ",
            "; tile 0", ".db $00,$11,$22,$33,", ".db $88,$99,$AA,$BB,", "; tile 1", ".db $44,$55,$66,$77,", ".db $CC,$DD,$EE,$FF,",
            "; tile 2", ".db $00,$11,$22,$33,", ".db $88,$99,$AA,$BB,", "; tile 3", ".db $44,$55,$66,$77,", ".db $CC,$DD,$EE,$FF"), Convert(32, "-ap", "out.asm", "testData"));
    }

    [Fact]
    public void CAt8bppWritesOneByteAPixel()
    {
        Assert.Equal(Text("unsigned char testData[] = {", "// image data stored as 8bpp, optimised for half-res", "// (pixel-doubled nibbles for fast copy)", "// ",
            "// tile 0", "0x00,0x11,0x22,0x33,", "0x88,0x99,0xAA,0xBB,", "// tile 1", "0x44,0x55,0x66,0x77,", "0xCC,0xDD,0xEE,0xFF,",
            "// tile 2", "0x00,0x11,0x22,0x33,", "0x88,0x99,0xAA,0xBB,", "// tile 3", "0x44,0x55,0x66,0x77,", "0xCC,0xDD,0xEE,0xFF") + "\r\n};\r\n", Convert(32, "-cp", "out.c", "testData"));
    }

    [Fact]
    public void ColourGoesToTheNearestEntryAndATieToTheLaterOne()
    {
        File.WriteAllLines(Path.Combine(dir, "pal"), new[] { "JASC-PAL", "0100", "3", "0 0 0", "100 0 0", "200 0 0" });
        // Red 90 is nearest entry 1. Red 150 is 50 from both 1 and 2 and takes 2, giving $11,$22.
        Bmp("img.bmp", 2, 1, (x, y) => new[] { x == 0 ? 90 : 150, 0, 0 });
        Run("-ap", "pal", "2", "1", "img.bmp", "out.asm");
        Assert.EndsWith("\r\n\t.db $11,$22", File.ReadAllText(Path.Combine(dir, "out.asm")));
    }

    [Fact]
    public void AnImageOver65536PixelsConverts()
    {
        Palette();
        // 76800 pixels, past 65536; at 4bpp that is 38400 bytes.
        Bmp("img.bmp", 320, 240, (x, y) => new[] { 0, 0, 0 });
        Assert.Contains("Success! 38400 bytes written to output file", Run("-a", "pal", "8", "8", "img.bmp", "out.asm"));
    }
}
