/*
 * Turns each image named on the command line into a .rgn file that holds the GDI region data of
 * its visible pixels. The arguments are read first into an output directory, an optional colour
 * key and a list of files. Each image is then scanned row by row, its one-pixel-high runs of
 * visible pixels are united into one Region, and the bytes from GetRegionData are written out. A
 * pixel is visible when its alpha is non-zero, or, in colour-key mode, when it differs from the
 * key colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security;

namespace RgnCreator
{
    class Program
    {
        /// <summary>
        /// Win32 call that copies a region's data into a buffer. With a zero count and a null
        /// buffer it returns the byte size needed, which is used to size the second call.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint GetRegionData(IntPtr hrgn, uint nCount, byte[] lpRgnData);

        static void Main(string[] args)
        {
            String outdir = null;
            Boolean useBgColor = false;
            // Key colour, used only when useColorKey is set for a file. For images without an
            // alpha format it is replaced by that image's top-left pixel.
            Color bgcolor = Color.Black;

            try
            {
                List<String> files = new List<String>();

                for (int i = 0; i < args.Length; ++i)
                {
                    String arg = args[i];

                    // The value for -o or -e is either attached (-oout) or given as the next
                    // argument. Any other argument, even one starting with '-', is taken as a file
                    // name.
                    if (arg[0] == '-')
                    {
                        if (arg[1] == 'o')
                        {
                            if (arg.Length > 2)
                            {
                                outdir = arg.Substring(2);
                            }
                            else if (i + 1 < args.Length)
                            {
                                outdir = args[++i];
                            }
                            else
                            {
                                // A trailing -o with no value leaves an empty directory, which
                                // later falls back to the input file's folder.
                                outdir = String.Empty;
                            }
                        }
                        else if (arg[1] == 'e')
                        {
                            useBgColor = true;
                            if (arg.Length > 2)
                            {
                                String color = arg.Substring(2);
                                // The colour is a signed 32-bit ARGB integer, so -e-16777216 gives
                                // 0xFF000000, opaque black.
                                bgcolor = Color.FromArgb(Int32.Parse(color));
                            }
                            else if (i + 1 < args.Length)
                            {
                                bgcolor = Color.FromArgb(Int32.Parse(args[++i]));
                            }
                            else
                            {
                                throw new ArgumentException("-e needs a colour.");
                            }
                        }
                        else
                        {
                            files.Add(arg);
                        }
                    }
                    else
                    {
                        files.Add(arg);
                    }
                }

                foreach (String file in files)
                {
                    Bitmap image = (Bitmap)Image.FromFile(file);

                    if (image == null)
                    {
                        continue;
                    }

                    Boolean useColorKey = useBgColor;

                    // Forcing alpha true when -e was given keeps the user's key colour instead of
                    // replacing it with the top-left pixel below.
                    Boolean alpha = useColorKey || (image.PixelFormat == PixelFormat.Alpha
                        || image.PixelFormat == PixelFormat.Format16bppArgb1555
                        || image.PixelFormat == PixelFormat.Format32bppArgb
                        || image.PixelFormat == PixelFormat.Format32bppPArgb
                        || image.PixelFormat == PixelFormat.Format64bppArgb
                        || image.PixelFormat == PixelFormat.Format64bppPArgb);

                    if (!alpha)
                    {
                        useColorKey = true;
                        bgcolor = image.GetPixel(0, 0);
                    }
                    
                    Region region = null;

                    for (int y = 0; y < image.Height; ++y)
                    {
                        for (int x = 0; x < image.Width; ++x)
                        {
                            // Each visible pixel starts a run, and the inner loop moves x to the
                            // first background pixel or to the row end. For example, visible
                            // pixels 2 to 5 followed by background at 6 give the rectangle (2, y,
                            // 4, 1). The outer ++x then skips pixel 6, which is already known to
                            // be background.
                            int startX = x;
                            if ((!useColorKey && image.GetPixel(x, y).A != 0)
                                || (useColorKey && image.GetPixel(x, y) != bgcolor))
                            {                                
                                while (x < image.Width)
                                {
                                    if ((!useColorKey && image.GetPixel(x, y).A == 0)
                                        || (useColorKey && image.GetPixel(x, y) == bgcolor))
                                    {
                                        break;
                                    }
                                    x++;
                                }

                                // The region stays null until the first visible run, so an image
                                // with no visible pixels gets an empty one before it is saved.
                                if (region == null)
                                {
                                    region = new Region(new Rectangle(startX, y, x - startX, 1));
                                }
                                else
                                {
                                    region.Union(new Rectangle(startX, y, x - startX, 1));
                                }
                            }
                        }
                    }

                    String outfile = Path.GetFileNameWithoutExtension(file);
                    outfile += ".rgn";
                    String output;

                    if (outdir != null && outdir.Length > 0)
                    {
                        // With -o out, the input pics\a.png is written to out\a.rgn.
                        output = outfile.Insert(0, outdir + @"\");
                    }
                    else
                    {
                        // Without an output directory, the .rgn file goes beside its image, so
                        // pics\a.png gives pics\a.rgn.
                        output = Path.Combine(Path.GetDirectoryName(file), outfile);
                    }

                    if (region == null)
                    {
                        region = new Region(Rectangle.Empty);
                    }

                    // A screen Graphics is needed only to get the region's HRGN. The handle is
                    // released and the objects are disposed before the file is written.
                    Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
                    IntPtr hrgn = region.GetHrgn(graphics);
                    uint bufsize = GetRegionData(hrgn, 0, null);
                    byte[] buf = new byte[bufsize];
                    bufsize = GetRegionData(hrgn, bufsize, buf);
                    region.ReleaseHrgn(hrgn);
                    graphics.Dispose();
                    region.Dispose();

                    // FileMode.Create replaces any existing .rgn file of the same name.
                    FileStream fileStream = new FileStream(output, FileMode.Create);
                    fileStream.Write(buf, 0, buf.Length);
                    fileStream.Close();
                    image.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any failure prints only its message and exits with code 1. Files already written
                // for earlier images stay on disk.
                Console.WriteLine(e.Message);
                Environment.Exit(1);
            }
        }
    }
}
