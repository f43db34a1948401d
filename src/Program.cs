/*
 * Converts an image into SPIN source text that lists one encoded byte per pixel, for a single
 * 16x16 tile, a grid of such tiles, or a sprite of any size. Main parses the command line into a
 * ConversionSettings object and hands it to Conversion. Execute loads the bitmap, chooses a path
 * by Mode, encodes the pixels into byte arrays and formats them as DAT blocks. Main then writes
 * the text to the output file or the clipboard. Every encoding method reads the same settings
 * through the Settings property, and errors raised anywhere reach Main as one printed message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace XVIDTOOL
{
    class Program
    {
        public const string VERSION_STRING = "0.00";

        /// <summary>
        /// Clipboard.SetText needs a single-threaded apartment, so the clipboard output path
        /// depends on this attribute.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("XVIDTOOL " + VERSION_STRING + " By Alex Example (alex@example.com)");
            // With no arguments at all, only the usage text is shown and nothing is converted.
            if (args.Length == 0) { PrintHelp(); return; }

            // Stays null if the constructor throws, which is why the Wait check below tests for
            // null first.
            ConversionSettings settings = null;

            try
            {
                settings = new ConversionSettings(args);
                Conversion conversion = new Conversion(settings);

                // The whole output is built in memory as one string before anything is written, so
                // a failure during conversion writes no partial file.
                string spinFile = conversion.Execute();

                // Clipboard output replaces file output, so OutFile is computed but not used in
                // that case.
                if (settings.Clipboard)
                {
                    Clipboard.SetText(spinFile);
                }
                else
                {
                    File.WriteAllText(settings.OutFile, spinFile);
                }
            }
            catch (Exception e)
            {
                // Only the message is printed, with no stack trace, and the program still reaches
                // the Wait check.
                Console.Write("\nERROR: " + e.Message + "\n");
            }

            // Waits for a key only when the settings parsed successfully and -w was given.
            if (settings != null && settings.Wait)
                Console.ReadKey();
        }

        static void PrintHelp()
        {
            Console.Write(
@"
XVIDTOOL is a tool used to convert image files into SPIN files to be used withXVIDEO driver. This tool converts both sprites and tiles.

Usage: XVIDEO infile [outfile] [arguments]
   infile: Filename of the input image file, eg. tile0.bmp
   outfile: Filename of the output file, eg. tile0.spin
   -s/-t/-ts: -s means sprite, -t means tile, -ts means tileset. REQUIRED ARGUMENT.
"
                );
        }
    }

    /// <summary>
    /// Holds every command-line option, filled in entirely by the constructor and then read by
    /// Conversion.
    /// </summary>
    class ConversionSettings
    {
        public enum ConversionMode
        {
            UNSPECIFIED,
            TILE,
            TILESET,
            SPRITE
        };

        private int m_NumTiles;
        private bool m_Wait;
        private bool m_Transparency;
        private Color m_TransparencyKey;
        private int m_OuterBorder;
        private int m_Border;
        private bool m_Clipboard;
        private ConversionMode m_Mode;
        private byte m_HueShift;
        private bool m_SuperSat;
        /// <summary>
        /// Both thresholds are compared against saturation as a fraction of 255, so 32 means about
        /// 0.125 and 224 about 0.878.
        /// </summary>
        private byte m_SatThreshold = 32;
        private byte m_SuperSatThreshold = 224;
        private string m_InFile;
        private string m_OutFile;

        /// <summary>
        /// Parses in two passes. The first takes file names from the leading arguments, and the
        /// second walks every dash argument as an option, consuming the next argument as its value
        /// where one is needed.
        /// </summary>
        public ConversionSettings(string[] args)
        {

            //Find infile and outfile.
            foreach (string str in args)
            {
                // The first dash argument ends the filename scan, so option values such as the 2
                // in "-b 2" are never taken as file names. A dash before any file name is an
                // error.
                if (str.StartsWith("-"))
                {
                    if (m_InFile == null) throw new ApplicationException("Infile not specified or specified after attributes");
                    else break;
                }

                else
                {
                    // The first plain argument is the input and the second is the output. A third
                    // plain argument before any option throws.
                    if (m_InFile == null)
                    {
                        m_InFile = str;
                    }
                    else if (m_OutFile == null)
                    {
                        m_OutFile = str;
                    }
                    else throw new ApplicationException("Too many filenames specified!");
                }
            }

            if (InFile == null)
                throw new ApplicationException("No input file specified!");

            // Without an explicit output name, the input's extension is swapped, so tile0.bmp
            // becomes tile0.spin.
            if (OutFile == null)
                OutFile = Path.ChangeExtension(InFile, ".spin");

            //Go through attributes
            for (int attCount = 0; attCount < args.Length; attCount++)
            {
                // Arguments without a dash are skipped here, whether they are file names or values
                // already consumed by ++attCount below.
                if (args[attCount].StartsWith("-"))
                {
                    // Lowercasing makes options case-insensitive, so -T and -t are the same.
                    switch (args[attCount].ToLower())
                    {
                        #region Mode specifiers
                        case "-t":
                            // Only one mode flag may appear, because a second one finds Mode
                            // already set.
                            if (Mode != ConversionMode.UNSPECIFIED)
                                throw new ApplicationException("Conflicting conversion mode flags!");
                            else
                                Mode = ConversionMode.TILE;
                            break;
                        case "-ts":
                            if (Mode != ConversionMode.UNSPECIFIED)
                                throw new ApplicationException("Conflicting conversion mode flags!");
                            else
                                Mode = ConversionMode.TILESET;
                            break;
                        case "-s":
                            if (Mode != ConversionMode.UNSPECIFIED)
                                throw new ApplicationException("Conflicting conversion mode flags!");
                            else
                                Mode = ConversionMode.SPRITE;
                            break;
                        #endregion

                        #region General settings

                        case "-saturationthreshold":
                        case "-satthreshold":
                        case "-satt":
                            // A missing value makes args[++attCount] go out of range, and a bad
                            // number makes byte.Parse fail. Either failure is turned into the
                            // ApplicationException below.
                            try { SatThreshold = byte.Parse(args[++attCount]); }
                            catch { throw new ApplicationException("-satt/satthreshold/saturationthreshold: Excepted value in the range 0-255."); }
                            break;

                        case "-supersat":
                            m_SuperSat = true;
                            break;

                        case "-supersatthreshold":
                        case "-ssatt":
                            try { SuperSatThreshold = byte.Parse(args[++attCount]); }
                            catch { throw new ApplicationException("-ssatt/supersatthreshold: Excepted a value in range 0-255."); }
                            break;

                        case "-hueshift":
                        case "-hs":
                            // The throw for values above 15 lands in the catch, so 16 gets the
                            // same range message as a non-number.
                            try { byte hueShift = byte.Parse(args[++attCount]); if (hueShift > 15) throw new Exception(); HueShift = hueShift; }
                            catch { throw new ApplicationException("-hs/hueshift: Expected a value in range 0-15."); }
                            break;

                        case "-clipboard":
                        case "-cb":
                            Clipboard = true;
                            break;

                        case "-ob":
                        case "-outerborder":
                            try { OuterBorder = int.Parse(args[++attCount]); }
                            catch { throw new ApplicationException("-ob/outerborder: Expected a value."); }
                            break;

                        case "-border":
                        case "-b":
                            try { Border = int.Parse(args[++attCount]); }
                            catch { throw new ApplicationException("-b/border: Expected a value."); }
                            break;

                        // Transparency is switched on before the value is read, but a parse
                        // failure still aborts the whole run.
                        case "-tk":
                        case "-transparencykey":
                            m_Transparency = true;
                            try
                            {
                                string hexstring = args[++attCount];

                                if (hexstring.StartsWith("#"))
                                    hexstring = hexstring.Remove(0, 1);
                                // Two hex digits each are read for red, green and blue after an
                                // optional '#', so "#A0F000" gives 160, 240, 0 with full alpha.
                                TransparencyKey = Color.FromArgb(Convert.ToInt32(hexstring.Substring(0, 2), 16), Convert.ToInt32(hexstring.Substring(2, 2), 16), Convert.ToInt32(hexstring.Substring(4, 2), 16)); //Can be sloppy, doesn't really matter. Just don't feed 'this' program incorrect flags/values and everything will be just fine.
                            }
                            catch { throw new ApplicationException("-tk/transparencykey: Expected RGB color, eg. #A0F000"); }
                            break;
                        case "-nt":
                        case "-numtiles":
                            // A value of 0, the default, means no limit on how many tiles a
                            // tileset emits.
                            try { NumTiles = int.Parse(args[++attCount]); }
                            catch { throw new ApplicationException("-nt/numtiles: Expected a value."); }
                            break;

                        case "-w":
                        case "-wait":
                            Wait = true;
                            break;
                        #endregion

                        // Any other dash argument is rejected, including negative numbers placed
                        // where no option expects a value.
                        default:
                            throw new ApplicationException("Unrecognized attrubute \"" + args[attCount] + "\"!");
                    }
                }
            }
        }

        public int NumTiles { get { return m_NumTiles; } set { m_NumTiles = value; } }
        public bool Wait { get { return m_Wait; } set { m_Wait = value; } }
        public bool Transparency { get { return m_Transparency; } set { m_Transparency = value; } }
        public Color TransparencyKey { get { return m_TransparencyKey; } set { m_TransparencyKey = value; } }
        public int OuterBorder { get { return m_OuterBorder; } set { m_OuterBorder = value; } }
        public int Border { get { return m_Border; } set { m_Border = value; } }
        public bool Clipboard { get { return m_Clipboard; } set { m_Clipboard = value; } }
        public ConversionMode Mode { get { return m_Mode; } set { m_Mode = value; } }
        public byte HueShift { get { return m_HueShift; } set { m_HueShift = value; } }
        public bool SuperSaturation { get { return m_SuperSat; } set { m_SuperSat = value; } }
        public byte SatThreshold { get { return m_SatThreshold; } set { m_SatThreshold = value; } }
        public byte SuperSatThreshold { get { return m_SuperSatThreshold; } set { m_SuperSatThreshold = value; } }
        public string InFile { get { return m_InFile; } set { m_InFile = value; } }
        public string OutFile { get { return m_OutFile; } set { m_OutFile = value; } }
    }

    /// <summary>
    /// Turns the loaded image into output text according to the settings it was constructed with.
    /// </summary>
    class Conversion
    {
        private ConversionSettings m_Settings;
        public ConversionSettings Settings { get { return m_Settings; } set { m_Settings = value; } }

        public Conversion(ConversionSettings settings)
        {
            m_Settings = settings;
        }

        /// <summary>
        /// Builds the full output string, starting with a one-line header comment, and throws
        /// ApplicationException if the input can't be loaded or no mode was chosen.
        /// </summary>
        public string Execute()
        {
            Bitmap inBitmap = null;

            try
            {
                // Copying into a new Bitmap lets the using block dispose the image loaded from the
                // file, while the copy stays usable.
                using (Image img = Image.FromFile(Settings.InFile))
                {
                    inBitmap = new Bitmap(img);
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Couldn't open infile \"" + Settings.InFile + "\"\n(EXCEPTION: " + e.Message + ")", e);
            }

            string outString = "'Generated by XVIDTOOL " + Program.VERSION_STRING + "\n";
            // Mode is only checked after the image is loaded, so a missing mode flag is reported
            // only once the infile has opened successfully.
            switch (Settings.Mode)
            {
                case ConversionSettings.ConversionMode.SPRITE:
                    {
                        string label = Path.GetFileNameWithoutExtension(Settings.InFile);
                        outString += GenerateSpinSprite(label, Settings.InFile, ExecuteSprite(inBitmap), inBitmap.Width, true);
                        break;
                    }

                case ConversionSettings.ConversionMode.TILE:
                    {
                        string label = Path.GetFileNameWithoutExtension(Settings.InFile);
                        outString += GenerateSpinTile(label, Settings.InFile, ExecuteTile(inBitmap));
                        break;
                    }

                // Emits one PUB returning the address of a label named after the input file, then
                // each tile as its own labelled DAT block following it.
                case ConversionSettings.ConversionMode.TILESET:
                    {
                        outString += "PUB GetTilesetPtr\n  return @" + Path.GetFileNameWithoutExtension(Settings.InFile) + "\n";
                        outString += "DAT\n" + Path.GetFileNameWithoutExtension(Settings.InFile) + "\n";

                        byte[][] tiles = ExecuteTileset(inBitmap);

                        int count = 0;
                        foreach (byte[] tile in tiles)
                        {
                            // Stops after NumTiles tiles when NumTiles is positive. With NumTiles
                            // 3, only tiles _0, _1 and _2 are written.
                            if (count == Settings.NumTiles && Settings.NumTiles > 0) break;
                            string label = Path.GetFileNameWithoutExtension(Settings.InFile) + "_" + count++;
                            outString += GenerateSpinTile(label, Settings.InFile, tile);
                        }

                        break;
                    }

                default:
                    throw new ApplicationException("Conversion mode not specified! Use -s, -t or -ts.");
            }

            return outString;
        }

        /// <summary>
        /// Formats exactly 256 bytes as 16 lines of 16 hex bytes. Because of ExecuteTile's row
        /// order, each line holds one source row, in the order 0, 4, 8, 12, 1, 5 and so on.
        /// </summary>
        private string GenerateSpinTile(string label, string filename, byte[] array)
        {
            string output = "DAT 'TILE '" + label + "', Filename: '" + filename + "'\n";
            output += label + "\n";

            int counter = 0;
            for (int i = 0; i < 16; i++)
            {
                output += "  byte ";
                for (int j = 0; j < 16; j++)
                {
                    output += string.Format("${0:X2}", array[counter++]);
                    if (j != 15)
                        output += ", ";

                }
                output += "\n";
            }

            output += "\n";

            return output;
        }

        /// <summary>
        /// Writes a PUB that returns the label's address, then the bytes in rows of width bytes,
        /// each row packed four bytes per long.
        /// </summary>
        private string GenerateSpinSprite(string label, string filename, byte[] array, int width, bool generatePub)
        {
            string output = "PUB Get_" + label + "\n  return @" + label + "\n";
            output += "DAT 'SPRITE '" + label + "', Filename: '" + filename + "' Size: " + width + "x" + array.Length / width + "\n";
            output += label + "\n";

            int counter = 0;
            // The row count is derived from the array length, so height is length divided by
            // width. An 8x4 sprite gives 32 / 8 = 4 rows.
            for (int i = 0; i < array.Length / width; i++)
            {
                output += "  long ";
                // Each long takes four consecutive bytes. Width 8 gives two longs per line,
                // $AA_BB_CC_DD style, in array order.
                for (int j = 0; j < width; j += 4)
                {
                    output += String.Format("${0:X2}_{1:X2}_{2:X2}_{3:X2}", array[counter], array[counter + 1], array[counter + 2], array[counter + 3]);
                    counter += 4;

                    if (j + 4 < width)
                        output += ", ";

                }
                output += "\n";
            }

            output += "\n";

            return output;
        }

        /// <summary>
        /// Encodes a 16x16 bitmap into 256 bytes, one per pixel. Any other size throws.
        /// </summary>
        private byte[] ExecuteTile(Bitmap inBmp)
        {
            byte[] tileData = new byte[256];

            //Check so parameters are according to specs
            if (inBmp.Width != 16 || inBmp.Height != 16) throw new ApplicationException("Tile size must be 16x16. Input file is " + inBmp.Width + "x" + inBmp.Height + ".");

            int arrayCounter = 0;
            // Rows are stored interleaved: rows 0, 4, 8 and 12 come first, then 1, 5, 9 and 13,
            // and so on, each row read left to right.
            for (int j = 0; j < 4; j++)
            {
                for (int i = j; i < 16; i += 4)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        Color pixel = inBmp.GetPixel(x, i);

                        // A pixel matching the key, compared by ARGB, is stored as 0 and skips the
                        // colour encoding.
                        if (Settings.Transparency && pixel == Settings.TransparencyKey) { tileData[arrayCounter++] = 0; continue; }

                        // Sets the 8 bit of the result when the saturation, from 0 to 1, exceeds
                        // SatThreshold/255.
                        bool saturated = pixel.GetSaturation() > (Settings.SatThreshold / 255d);
                        // Hue from 0 to 360 is scaled to 0 through 15 and truncated. Another 8 is
                        // added for super-saturated pixels, then HueShift is added and 2
                        // subtracted. Pure green, hue 120, gives 5 + 0 - 2 = 3.
                        int hue = (int)((pixel.GetHue() / 360d) * 15) + (Settings.SuperSaturation && pixel.GetSaturation() > (Settings.SuperSatThreshold / 255d) ? 8 : 0) + Settings.HueShift - 2;
                        // Brightness from 0 to 1 becomes 0 through 5, so a value of 0.5 gives 2.
                        int brightness = (int)(pixel.GetBrightness() * 5);

                        // Packs hue into the high nibble and adds the saturation bit, the
                        // brightness and 2. Pure green gives 48 + 8 + 2 + 2 = 60, or $3C. The byte
                        // cast keeps only the low 8 bits.
                        tileData[arrayCounter++] = (byte)((hue << 4) + (saturated ? 8 : 0) + brightness + 2);
                    }
                }
            }

            return tileData;
        }

        private byte[][] ExecuteTileset(Bitmap inBmp)
        {
            // OuterBorder pixels at the top and left are skipped; after them every cell is 16
            // pixels plus Border, and each tile needs its trailing border to be counted. With
            // width 50, outer border 0 and border 1, 50 / 17 gives 2 tiles across, and the leftover
            // columns are ignored.
            int widthTiles = ((inBmp.Width - Settings.OuterBorder) / (16 + Settings.Border));
            int heightTiles = ((inBmp.Height - Settings.OuterBorder) / (16 + Settings.Border));

            // Zero tiles occurs when either dimension, after subtracting OuterBorder, is smaller
            // than 16 plus Border.
            int tilesetTiles = widthTiles * heightTiles; if (tilesetTiles == 0) throw new ApplicationException("Tileset bitmap must be 16x16 or larger!");
            byte[][] tiles = new byte[tilesetTiles][];

            int counter = 0;

            for (int y = 0; y < heightTiles; y++)
            {
                for (int x = 0; x < widthTiles; x++)
                {
                    // The tile origin is OuterBorder + x*16 + x*Border. Tiles are taken left to
                    // right, then top to bottom, which fixes the _0, _1, ... label numbering.
                    using (Bitmap tilebmp = inBmp.Clone(new Rectangle(Settings.OuterBorder + (x << 4) + (x * Settings.Border), Settings.OuterBorder + (y << 4) + (y * Settings.Border), 16, 16), inBmp.PixelFormat))
                        tiles[counter++] = ExecuteTile(tilebmp);
                }
            }

            return tiles;
        }

        /// <summary>
        /// Encodes every pixel of a bitmap of any size, using the same colour rules as ExecuteTile
        /// but in plain row-major order.
        /// </summary>
        private byte[] ExecuteSprite(Bitmap inBmp)
        {
            // One byte per pixel. Index x + y*width puts each row's bytes together, as
            // GenerateSpinSprite expects.
            byte[] spriteData = new byte[inBmp.Width * inBmp.Height];

            // The loop visits columns first, but the index formula, not the loop order, sets where
            // each byte lands.
            for (int x = 0; x < inBmp.Width; x++)
            {
                for (int y = 0; y < inBmp.Height; y++)
                {
                    Color pixel = inBmp.GetPixel(x, y);

                    // Transparent pixels become 0 here too, exactly as in tiles.
                    if (Settings.Transparency && pixel == Settings.TransparencyKey) { spriteData[x + (y * inBmp.Width)] = 0; continue; }

                    bool saturated = pixel.GetSaturation() > (Settings.SatThreshold / 255.0);
                    int hue = (int)((pixel.GetHue() / 360.0) * 15) + (Settings.SuperSaturation && pixel.GetSaturation() > (Settings.SuperSatThreshold / 255.0) ? 8 : 0) + Settings.HueShift - 2;
                    int brightness = (int)(pixel.GetBrightness() * 5);

                    spriteData[x + (y * inBmp.Width)] = (byte)((hue << 4) + (saturated ? 8 : 0) + brightness + 2);
                }
            }

            return spriteData;
        }
    }
}
