/*
 * These tests run the built RgnCreator.exe under Mono as a separate process on small images drawn
 * from character rows, then check the region file it writes. Make turns the rows into a bitmap in
 * a fresh temporary folder, and Run starts the program with a given working folder and arguments.
 * AssertCovers reads the region back as a 32-byte header and 16-byte rectangles, and compares the
 * pixels those rectangles cover with the pixels the test expects to be visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace RgnCreator.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The path is resolved from the test output folder by climbing five folders, so it depends
        /// on where the test build places its output.
        /// </summary>
        static readonly String Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../bin/RgnCreator.exe"));

        // One character a pixel: transparent, opaque red, half-transparent red, white, black.
        static readonly Dictionary<char, Color> Pixels = new Dictionary<char, Color>
        {
            { '.', Color.FromArgb(0, 0, 0, 0) }, { 'r', Color.FromArgb(255, 255, 0, 0) },
            { 'h', Color.FromArgb(128, 255, 0, 0) }, { 'w', Color.FromArgb(255, 255, 255, 255) },
            { 'k', Color.FromArgb(255, 0, 0, 0) }
        };

        /// <summary>
        /// Each call makes a new uniquely named folder, so files from one test or run never collide
        /// with another's.
        /// </summary>
        static String NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Width comes from the first row and height from the row count, so every row should be as
        /// long as the first, and each character must be a key of Pixels.
        /// </summary>
        static String Make(String dir, String name, PixelFormat format, ImageFormat type, params String[] rows)
        {
            String path = Path.Combine(dir, name);
            using (Bitmap image = new Bitmap(rows[0].Length, rows.Length, format))
            {
                for (int y = 0; y < rows.Length; ++y)
                {
                    for (int x = 0; x < rows[y].Length; ++x)
                    {
                        image.SetPixel(x, y, Pixels[rows[y][x]]);
                    }
                }
                image.Save(path, type);
            }
            return path;
        }

        // Runs RgnCreator.exe as the start command does and gives its exit code and standard output.
        static int Run(String workDir, String args, out String output)
        {
            // The exe path is quoted so a path with spaces stays one argument, while args is
            // passed as written.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
            start.WorkingDirectory = workDir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // This setting applies only to the started Mono process and lets it map Windows-style
            // path spelling.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while the test waits on it.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // The region's rectangles must cover exactly the pixels whose characters are in visible.
        static void AssertCovers(String rgnFile, String visible, params String[] rows)
        {
            byte[] data = File.ReadAllBytes(rgnFile);
            // The rectangle count is the int at byte offset 8.
            int count = BitConverter.ToInt32(data, 8);
            // For example, three rectangles must give 32 + 48 = 80 bytes, and an empty region must
            // give exactly the 32-byte header.
            Assert.Equal(32 + 16 * count, data.Length);
            char[][] covered = rows.Select(row => new String('.', row.Length).ToCharArray()).ToArray();
            for (int i = 32; i < data.Length; i += 16)
            {
                // Each rectangle is read as left, top, right, bottom, with right and bottom
                // exclusive: 2,0,4,1 marks x = 2 and 3 on row 0.
                for (int y = BitConverter.ToInt32(data, i + 4); y < BitConverter.ToInt32(data, i + 12); ++y)
                {
                    for (int x = BitConverter.ToInt32(data, i); x < BitConverter.ToInt32(data, i + 8); ++x)
                    {
                        covered[y][x] = '#';
                    }
                }
            }
            // The expected grid marks each pixel whose character is in visible; overlapping
            // rectangles pass, but a gap or an extra pixel fails.
            Assert.Equal(rows.Select(row => new String(row.Select(c => visible.IndexOf(c) >= 0 ? '#' : '.').ToArray())),
                covered.Select(row => new String(row)));
        }

        [Fact]
        public void AlphaImageGetsRegionOfItsVisiblePixelsBesideIt()
        {
            String dir = NewDir();
            String[] rows = { "..rr..", ".hrrrr", "......", "r....h" };
            String image = Make(dir, "a.png", PixelFormat.Format32bppArgb, ImageFormat.Png, rows);
            // The working folder differs from the image's, so the region file must land beside the
            // image.
            Assert.Equal(0, Run(NewDir(), image, out _));
            // The half-transparent 'h' pixels still count as visible.
            AssertCovers(Path.Combine(dir, "a.rgn"), "rh", rows);
        }

        [Fact]
        public void ImageWithNoVisiblePixelsGetsEmptyRegionAndNextImageStillItsOwn()
        {
            String dir = NewDir();
            String empty = Make(dir, "a.png", PixelFormat.Format32bppArgb, ImageFormat.Png, "..");
            String image = Make(dir, "b.png", PixelFormat.Format32bppArgb, ImageFormat.Png, "r.");
            // An image with no visible pixels must not stop the next image in the same run.
            Assert.Equal(0, Run(dir, empty + " " + image, out _));
            AssertCovers(Path.Combine(dir, "a.rgn"), "r", "..");
            AssertCovers(Path.Combine(dir, "b.rgn"), "r", "r.");
        }

        [Theory]
        [InlineData("-e {0}")]
        [InlineData("-e{0}")]
        public void KeyHidesExactlyThatArgbValueEvenWithAlphaChannel(String option)
        {
            String dir = NewDir();
            String[] rows = { "r.hk", "rrrr" };
            String image = Make(dir, "a.png", PixelFormat.Format32bppArgb, ImageFormat.Png, rows);
            // Color.Red.ToArgb() is -65536, so this also checks that a negative key is parsed.
            // Only 'r' is hidden: 'h' has the same RGB but alpha 128, and '.' becomes visible once
            // a key is given.
            Assert.Equal(0, Run(dir, String.Format(option, Color.Red.ToArgb()) + " " + image, out _));
            AssertCovers(Path.Combine(dir, "a.rgn"), ".hk", rows);
        }

        [Fact]
        public void ImagesWithoutAlphaAreEachKeyedOnTheirOwnTopLeftPixel()
        {
            String dir = NewDir();
            String[] white = { "wwkw", "kwww" };
            String[] black = { "kkwk", "kkkk" };
            // Both images are 24-bit, so with no alpha each hides its own top-left colour: white
            // in the first and black in the second.
            String first = Make(dir, "b.bmp", PixelFormat.Format24bppRgb, ImageFormat.Bmp, white);
            String second = Make(dir, "c.png", PixelFormat.Format24bppRgb, ImageFormat.Png, black);
            Assert.Equal(0, Run(dir, first + " " + second, out _));
            AssertCovers(Path.Combine(dir, "b.rgn"), "k", white);
            AssertCovers(Path.Combine(dir, "c.rgn"), "w", black);
        }

        [Theory]
        [InlineData("-o {0}")]
        [InlineData("-o{0}")]
        public void OutputFolderGetsTheFiles(String option)
        {
            String dir = NewDir();
            String outdir = NewDir();
            String image = Make(dir, "a.png", PixelFormat.Format32bppArgb, ImageFormat.Png, "r.");
            Assert.Equal(0, Run(dir, String.Format(option, outdir) + " " + image, out _));
            Assert.True(File.Exists(Path.Combine(outdir, "a.rgn")));
            // With -o, nothing is written beside the image.
            Assert.False(File.Exists(Path.Combine(dir, "a.rgn")));
        }

        [Fact]
        public void BareImageNameGetsItsFileInTheWorkingFolder()
        {
            String dir = NewDir();
            Make(dir, "a.png", PixelFormat.Format32bppArgb, ImageFormat.Png, "r.");
            // A relative image name is resolved against the working folder.
            Assert.Equal(0, Run(dir, "a.png", out _));
            Assert.True(File.Exists(Path.Combine(dir, "a.rgn")));
        }

        [Fact]
        public void KeyWithoutNumberPrintsMessageAndExitsWithOne()
        {
            String dir = NewDir();
            String image = Make(dir, "a.png", PixelFormat.Format32bppArgb, ImageFormat.Png, "r.");
            String output;
            // The trailing -e has no number, so the program must print a message, return 1 and
            // write no region.
            Assert.Equal(1, Run(dir, image + " -e", out output));
            Assert.NotEqual(String.Empty, output.Trim());
            Assert.False(File.Exists(Path.Combine(dir, "a.rgn")));
        }
    }
}
