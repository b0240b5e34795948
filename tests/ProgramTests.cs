/*
 * Runs the built program end to end and checks the SPI_Flash.bin it writes. Each test saves BMP
 * frames into a fresh temporary folder, copies the program beside them and runs it there with
 * dotnet. It then parses the output file, which holds a 4-byte frame count, one 8-byte offset and
 * size pair per frame, and then each frame's runs, all read with BitConverter.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

public class ProgramTests
{
    // Runs a copy of the built program in a fresh folder holding the given frames; returns SPI_Flash.bin.
    static byte[] Run(params (string name, Bitmap frame)[] frames)
    {
        // Each call gets its own new folder, so the frames of one test never mix with those of
        // another.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string unix = Path.Combine("runtimes", "unix", "lib", "net6.0");
        Directory.CreateDirectory(Path.Combine(dir, unix));
        // The files keep the same relative paths as in the build output, including the unix
        // runtime copy of System.Drawing.Common.
        foreach (string file in new[] { "Program.dll", "Program.deps.json", "Program.runtimeconfig.json",
                                        "System.Drawing.Common.dll", Path.Combine(unix, "System.Drawing.Common.dll") })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        foreach (var (name, frame) in frames)
            frame.Save(Path.Combine(dir, name), ImageFormat.Bmp);

        var start = new ProcessStartInfo("dotnet", "Program.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
        using Process process = Process.Start(start)!;
        // All output is read before WaitForExit, so the child never blocks on a full pipe; the
        // trimmed output must be exactly this one line.
        Assert.Equal("All frames processed and RLE compressed successfully!", process.StandardOutput.ReadToEnd().Trim());
        process.WaitForExit();
        byte[] bin = File.ReadAllBytes(Path.Combine(dir, "SPI_Flash.bin"));
        Directory.Delete(dir, true);
        return bin;
    }

    // A frame whose left half is one colour and right half another.
    static Bitmap Frame(int width, int height, Color left, Color right)
    {
        var bmp = new Bitmap(width, height);
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(left);
        // Using width - width / 2 makes the right half also cover the extra column when the width
        // is odd.
        g.FillRectangle(new SolidBrush(right), width / 2, 0, width - width / 2, height);
        return bmp;
    }

    [Fact]
    public void WritesCountIndexAndRunsOfEachFrameInNameOrder()
    {
        Color orange = Color.FromArgb(255, 128, 64);
        // The frames are passed out of name order, yet the index must list a, b, c.
        byte[] bin = Run(("b.bmp", Frame(320, 240, orange, orange)), ("a.bmp", Frame(320, 240, Color.Red, Color.Blue)),
                         ("c.bmp", Frame(64, 48, Color.Lime, Color.Lime)));

        Assert.Equal(3u, BitConverter.ToUInt32(bin, 0));
        // The header is 4 bytes of count plus 8 per frame, so with 3 frames the data starts at 28.
        uint next = 4 + 8 * 3;
        var runs = new (int count, int colour)[3][];
        for (int i = 0; i < 3; i++)
        {
            uint offset = BitConverter.ToUInt32(bin, 4 + 8 * i), size = BitConverter.ToUInt32(bin, 8 + 8 * i);
            // Frames lie back to back with no gaps, and the last one ends exactly at the end of
            // the file.
            Assert.Equal(next, offset);
            next += size;
            // Each run is 4 bytes: a UInt16 count, then a UInt16 colour.
            runs[i] = Enumerable.Range(0, (int)size / 4).Select(r => (int)offset + 4 * r)
                .Select(p => ((int)BitConverter.ToUInt16(bin, p), (int)BitConverter.ToUInt16(bin, p + 2))).ToArray();
        }
        // Worked counts: a.bmp gives 240 rows × 2 runs = 480 runs of 160, and b.bmp's 76800 pixels
        // split into runs of 65535 + 11265.
        Assert.Equal(bin.Length, (int)next);

        // a.bmp: red then blue within each row.
        Assert.Equal(Enumerable.Range(0, 480).Select(r => (160, r % 2 == 0 ? 0xF800 : 0x001F)), runs[0]);
        // b.bmp: solid r=255 g=128 b=64, counts capped at 65535.
        Assert.Equal(new[] { (65535, 0xFC08), (11265, 0xFC08) }, runs[1]);
        // c.bmp: 64×48 comes out as 320×240.
        Assert.Equal(320 * 240, runs[2].Sum(run => run.count));
    }

    [Fact]
    public void FolderWithoutBmpGivesZeroCountOnly()
    {
        // A folder with no frames yields only a zero count and no index.
        Assert.Equal(new byte[4], Run());
    }
}
