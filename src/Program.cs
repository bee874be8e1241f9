/*
 * Converts an image into palette-indexed tile data for the TI-84+CE and writes it as a C byte
 * array or as assembler .db lines. Main loads the image, redraws it as 24-bit RGB and replaces
 * every pixel with the nearest colour from a plain-text palette. It then reads the same bitmap
 * back to look up each pixel's palette index, so quantising has to finish before the index pass.
 * outData carries those indices to the cell loop, which emits 4bpp or 8bpp bytes one cell at a
 * time. Bad arguments or missing files print a boxed message and exit early; otherwise the byte
 * count is reported.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections;
using System.Drawing.Imaging;

namespace objConv
{
    class Program
    {
        /// <summary>
        /// The buffer holds one int per pixel and Main sizes it to each image; it starts at 65536 pixels (for
        /// example 256x256).
        /// </summary>
        static int[] outData = new int[65536];

        /// <summary>
        /// Arguments in order are switch, palette file, cell width, cell height, image file, output
        /// file and an optional variable name.
        /// </summary>
        public static void Main(string[] args)
        {
            int nib, ub;
            bool doOut = false;
            // Holds the output byte count shown in the success message.
            int o = 0;
            // The switch must match one of the four spellings exactly, so "-A" shows the usage
            // text. This exit, like the other early exits, uses code 0.
            if (args.Length < 6 || !(args[0] == "-a" || args[0] == "-c" || args[0] == "-ap" || args[0] == "-cp"))
            {
                Console.WriteLine("\n|----------------------------------------------------------------------------------------------|\n|                    TI-84+CE image data conversion utility v0.1a - valritor                    |\n|----------------------------------------------------------------------------------------------|");
                Console.WriteLine("|  Usage: convce.exe -switch <palfile> <cellwidth> <cellheight> <imgfile> <outfile> <varname>  |\n|                                                                                              |");
                Console.WriteLine("|  switch: -a = asm output @ 4bpp (packed nibbled), -c = c output @ 4bpp (packed nibbles)      |");
                Console.WriteLine("|  switch: -ap = asm output @ 8bpp (pixel doubling), -cp = c output @ 8bpp (pixel doubling)    |");
                Console.WriteLine("|  Example: convce.exe -a 16colour.pal 8 8 test.bmp test.asm testData                          |\n|                                                                                              |");
                Console.WriteLine("|  Notes: Palette format standard JASC-PAL or equivalent (plain-text)                          |");
                Console.WriteLine("|         Image data will be best matched to input palette                                     |");
                Console.WriteLine("|         <varname> is optional - defaults to <outfile> if omitted                             |");
                Console.WriteLine("|----------------------------------------------------------------------------------------------|\n");
                Environment.Exit(0);
            }
            //Input file exists?
            if (!File.Exists(args[4]))
            {
                Console.WriteLine("\n|------------------------------------------------------------------------------------|\n|               TI-84+CE image data conversion utility v0.1a - valritor               |\n|------------------------------------------------------------------------------------|");
                Console.WriteLine("|                                                                                    |");
                Console.WriteLine("| ERROR: Input file does not exist.                                                  |");
                Console.WriteLine("|                                                                                    |");
                Console.WriteLine("|------------------------------------------------------------------------------------|");
                Environment.Exit(0);
            }

            // Drawing into a 24bpp bitmap gives plain RGB pixels with full alpha, which matches
            // palette entries built from Color.FromArgb(r, g, b). The later IndexOf lookup depends
            // on that match.
            Bitmap srcBmp = new Bitmap(args[4]);
            Bitmap resBmp = new Bitmap(srcBmp.Width, srcBmp.Height, PixelFormat.Format24bppRgb);
            using (Graphics gr = Graphics.FromImage(resBmp))
                gr.DrawImage(srcBmp, new Rectangle(0, 0, srcBmp.Width, srcBmp.Height));
            ArrayList palette = new ArrayList();
            if (File.Exists(args[1]))
            {
                string[] palLines = File.ReadAllLines(args[1]);
                // Line index 2 holds the colour count, and entries start at index 3 as "R G B"
                // separated by single spaces. Any values after the third are ignored.
                for (int i = 0; i < Convert.ToInt32(palLines[2]); i++)
                {
                    palette.Add(Color.FromArgb(Convert.ToInt32(palLines[3 + i].Split(' ')[0]), Convert.ToInt32(palLines[3 + i].Split(' ')[1]), Convert.ToInt32(palLines[3 + i].Split(' ')[2])));
                }
            }
            else
            {
                Console.WriteLine("\n|------------------------------------------------------------------------------------|\n|               TI-84+CE image data conversion utility v0.1a - valritor               |\n|------------------------------------------------------------------------------------|");
                Console.WriteLine("|                                                                                    |");
                Console.WriteLine("| ERROR: Invalid palette file. Ensure standard JASC-PAL or equivalent (plain-text)   |");
                Console.WriteLine("|                                                                                    |");
                Console.WriteLine("|------------------------------------------------------------------------------------|");
                Environment.Exit(0);
            }

            for (int y = 0; y < resBmp.Height; y++)
            {
                for (int x = 0; x < resBmp.Width; x++)
                {
                    Color pixel = resBmp.GetPixel(x, y);
                    double r = Convert.ToDouble(pixel.R);
                    double g = Convert.ToDouble(pixel.G);
                    double b = Convert.ToDouble(pixel.B);
                    // The largest possible RGB distance is about 441.7, so 500 lets the first
                    // palette entry always win at first.
                    double minDist = 500.0;
                    Color color = Color.Empty;
                    foreach (Color item in palette)
                    {
                        double dr = Math.Pow(Convert.ToDouble(item.R) - r, 2.0);
                        double dg = Math.Pow(Convert.ToDouble(item.G) - g, 2.0);
                        double db = Math.Pow(Convert.ToDouble(item.B) - b, 2.0);
                        double dist = Math.Sqrt(db + dg + dr);
                        // Because of <=, a tie goes to the later palette entry. For example, pixel
                        // (128,0,0) against black and (255,0,0) gives distances 128 and 127, so
                        // red is chosen.
                        if (dist <= minDist)
                        {
                            minDist = dist;
                            color = item;
                        }
                    }
                    // Overwrites the pixel in place so the index pass below reads exact palette
                    // colours.
                    resBmp.SetPixel(x, y, color);
                }
            }
            // The letter picks the syntax (-a asm, -c C), a trailing p the depth: bw pixels a byte.
            bool isC = args[0][1] == 'c';
            int bw = args[0].EndsWith("p") ? 1 : 2;
            // Comment marker used in the header lines.
            string cm = isC ? "//" : ";";
	        {
                StreamWriter sw = new StreamWriter(args[5]);

		// The default name is the output file name up to its first dot, so "my.tiles.asm" gives
		// "my".
		string p = Path.GetFileName(args[5]).Split('.')[0];
		if (args.Length == 7)
		    p = args[6];
		sw.Write(isC ? "unsigned char " + p + "[] = {" : p + ":");

		// Sized to exactly one entry per pixel of this image.
		outData = new int[resBmp.Width * resBmp.Height];
		for (int i = 0; i < resBmp.Height; i++)
		    for (int j = 0; j < resBmp.Width; j++)
		    {
           	        // IndexOf returns the first equal entry, so a colour listed twice always maps
           	        // to the lower index.
           	        nib = palette.IndexOf(resBmp.GetPixel(j, i));
                        // The index is repeated in both nibbles, so index 5 gives 0x55. A -1 from
                        // IndexOf gives (-16 | -1) & 0xff = 0xFF.
                        outData[i * resBmp.Width + j] = (((nib << 4) | nib) & 0xff);
                    }
		
		// The format arguments are the comment marker, the depth 8/bw (4 when bw is 2) and a
		// description of the layout.
		sw.Write("\r\n\t{0} image data stored as {1}bpp, optimised for half-res\r\n\t{0} ({2})\r\n\t{0} ", cm, 8 / bw, bw == 2 ? "packed nibbles for fast pixel-doubling on copy" : "pixel-doubled nibbles for fast copy");

		int pc = 0;
		// Non-numeric cell sizes make Convert.ToInt32 throw.
		int cw = Convert.ToInt32(args[2]), ch = Convert.ToInt32(args[3]);

		// Cells are visited row by row across the image.
		for (int i = 0; i < resBmp.Height; i += ch)
		    for (int j = 0; j < resBmp.Width; j += cw) {
			// Tile number = cell row times cells per row plus cell column. For a 32-wide image
			// with 8x8 cells, the cell at i=8, j=16 is 1*4+2 = 6.
			sw.Write("\r\n\t{1} tile {0}", ((i/ch)*(resBmp.Width/cw) + j/cw).ToString(), cm);

			for (var k = 0; k < ch; k++)
			    for (int l = 0; l < cw; l += bw)
				{ // source and target image widths are diff, so adjusting j+k & j+k+l as it were!
           	            // Packs two neighbouring pixels into one byte: the left pixel goes in the
           	            // low nibble and the right one in the high nibble. With palette indices 3
           	            // then 10, that gives 0xA3. The byte offset is the cell origin (i*Width +
           	            // j) plus k rows and l columns, so the cell must fit inside the image or
           	            // the read runs past the row or the picture.
           	            // At 8bpp (bw 1) each byte is one pixel's outData value as it stands.
           	            ub = bw == 1 ? outData[i * resBmp.Width + j + k * resBmp.Width + l] : (outData[i * resBmp.Width + j + k * resBmp.Width + l] & 0x0f) | ((outData[i * resBmp.Width + j + k * resBmp.Width + l + 1] & 0x0f) << 4);
				// A new data line starts after every cw/bw bytes, so each line is one cell row. This
				// divides by cw/bw, so at 4bpp a cw below 2 makes it divide by zero.
				if (pc % (cw/bw) == 0)
        	 		    sw.Write(isC ? "\r\n\t" : "\r\n\t.db ");

		        // Each byte is two uppercase hex digits, written as 0x3A in C and $3A in
		        // assembler.
		        sw.Write((isC ? "0x" : "$") + ub.ToString("X2"));
			// pc counts bytes across all cells, not per cell, so line breaks depend on every cell
			// row producing exactly cw/bw bytes.
			pc++;
			if (pc % (cw/bw) != 0)
				sw.Write(",");
			// Adds a separator at the end of every line except the last line of the very last cell.
			if(pc % (cw/bw) == 0 && (i < resBmp.Height - ch || j < resBmp.Width - cw || k < ch - 1))
				sw.Write(",");
			    }
		    }
		// Assembler output needs no closing; C output closes the array initialiser.
		if (isC)
		    sw.Write("\r\n};\r\n");

		// Byte count with bw pixels per byte. For example, 16x16 gives 128 at 4bpp.
		o = (resBmp.Width * resBmp.Height) / bw;
                // Closing flushes the buffered text to the file.
                sw.Close();
                // Set only after the file has been fully written and closed.
                doOut = true;
	    }

	    if (doOut)
            {
                Console.WriteLine("\n|------------------------------------------------------------------------------------|\n|               TI-84+CE image data conversion utility v0.1a - valritor               |\n|------------------------------------------------------------------------------------|");
                Console.Write("|                                                                                    |\n|                     Success! {0} bytes written to output file", o);
                // Pads the box to its right edge by the digit count. With o = 128, floor(log10) is
                // 2, so 23 - 2 + 1 = 22 spaces are written.
                for (int i = 0; i < (23 - (int)Math.Floor(Math.Log10(o)) + 1); i++)
                {
                    Console.Write(" ");
                }
                Console.WriteLine("|\n|                                                                                    |\n|------------------------------------------------------------------------------------|\n");
            }
            else
            {
                Console.WriteLine("\n|--------------------------------------------------------------------------|\n|          TI-84+CE image data conversion utility v0.1a - valritor          |\n|--------------------------------------------------------------------------|");
                Console.Write("|                                                                          |\n|             An unexpected error occured, please check your inputs             |\n");
                Console.WriteLine("|\n|                                                                          |\n|--------------------------------------------------------------------------|\n");
            }
        }

    /// <summary>
    /// Packs an 8-bit-per-channel colour into 16 bits: bit 15 set, red in bits 10-14, green in 5-9,
    /// blue in 0-4.
    /// </summary>
    static int colourToRGB1555(int r, int g, int b)
    {
        // Scales 0-255 to 0-31 with rounding. 128 gives (3968+127)/255 = 16, and 255 gives
        // 8032/255 = 31.
        int cr = (r * 31 + 127) / 255;
        int cg = (g * 31 + 127) / 255;
        int cb = (b * 31 + 127) / 255;
        return (0x8000 | (cr << 10) | (cg << 5) | cb);
    }
}
}
