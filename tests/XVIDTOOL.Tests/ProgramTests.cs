/*
 * xUnit tests that draw small PNG fixtures into a per-run temporary directory, run them through
 * Conversion or the program's entry point, and check the Spin text that comes back line by line.
 * Convert builds ConversionSettings from an argument array and splits the result of Execute into
 * lines, while RunMain invokes the assembly entry point with Console.Out captured. TileLines pulls
 * a tile's rows out by its label. The LZCompressor checks compare compressed byte arrays directly.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XVIDTOOL.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// A GUID in the folder name keeps each run's files apart from any earlier run's.
        /// </summary>
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xvidtool-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The expected text of one all-red tile row: sixteen $EC bytes, which solid-red tests
        /// compare against.
        /// </summary>
        const string RedTile = "  byte $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC, $EC";

        /// <summary>
        /// Runs once before the class is first used, so red16.png and small.png exist for tests
        /// that reference them through P without drawing them.
        /// </summary>
        static ProgramTests()
        {
            Draw("red16.png", 16, 16, (x, y) => Color.Red);
            Draw("small.png", 8, 8, (x, y) => Color.Red);
        }

        static string P(string name) { return Path.Combine(Dir, name); }

        /// <summary>
        /// Sets every pixel from the callback, saves as PNG (replacing any file of that name) and
        /// returns the full path.
        /// </summary>
        static string Draw(string name, int width, int height, Func<int, int, Color> colour)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            {
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                        bmp.SetPixel(x, y, colour(x, y));
                bmp.Save(P(name), ImageFormat.Png);
            }
            return P(name);
        }

        static string[] Convert(params string[] args)
        {
            // Splitting on '\n' alone means exact-line assertions match only if Execute separates
            // lines with bare newlines.
            return new Conversion(new ConversionSettings(args)).Execute().Split('\n');
        }

        static string RunMain(params string[] args)
        {
            // The finally restores the old writer, so a throwing Main cannot leave Console
            // redirected for later tests.
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The args array is wrapped so it reaches Main as its single parameter; with no
            // arguments an empty array is passed.
            try { typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }

        static string[] TileLines(string[] spin, string label)
        {
            // Takes at most 16 lines after the first line equal to the label; a missing label
            // gives an empty array.
            return spin.SkipWhile(line => line != label).Skip(1).Take(16).ToArray();
        }

        [Fact]
        public void TileWritesSixteenRowsInterleavedOrder()
        {
            // Only pixel row 1 is red, so exactly one output row should equal RedTile.
            string file = Draw("tile.png", 16, 16, (x, y) => y == 1 ? Color.Red : Color.Black);
            string[] rows = TileLines(Convert(file, "-t"), "tile");

            Assert.Equal(16, rows.Length);
            Assert.All(rows, row => Assert.Equal(16, row.Split(',').Length));
            // Row 1 is the fifth line written: rows come out as 0,4,8,12,1,...
            for (int i = 0; i < 16; i++)
                Assert.Equal(i == 4, rows[i] == RedTile);
        }

        [Fact]
        public void SpriteWritesLongsInRowOrderWithTransparency()
        {
            // Pixel (1,0) is red and (4,1) is pure green, the transparency key. The expected longs
            // show four pixels per long, left to right in the hex text, with black as $E2 and the
            // keyed pixel as $00.
            string file = Draw("spr.png", 8, 2, (x, y) => x == 1 && y == 0 ? Color.Red : x == 4 && y == 1 ? Color.FromArgb(0, 255, 0) : Color.Black);
            string[] spin = Convert(file, "-s", "-tk", "#00FF00");

            Assert.Contains("PUB Get_spr", spin);
            Assert.Contains(spin, line => line.StartsWith("DAT 'SPRITE 'spr'") && line.EndsWith("Size: 8x2"));
            Assert.Contains("  long $E2_EC_E2_E2, $E2_E2_E2_E2", spin);
            Assert.Contains("  long $E2_E2_E2_E2, $00_E2_E2_E2", spin);
        }

        [Fact]
        public void TilesetLabelsLeftToRightThenDownAndStopsAtNumTiles()
        {
            Color[] colours = { Color.Red, Color.Black, Color.White, Color.Blue };
            // Gray 1-pixel lines at x or y of 16 and 33 split the image into four 16x16 tiles:
            // red, black, white, blue. -nt 3 stops before the blue one.
            string file = Draw("set.png", 34, 34, (x, y) => x % 17 == 16 || y % 17 == 16 ? Color.Gray : colours[x / 17 + 2 * (y / 17)]);
            string[] spin = Convert(file, "-ts", "-b", "1", "-nt", "3");

            Assert.Equal(RedTile, TileLines(spin, "set_0")[0]);
            Assert.StartsWith("  byte $E2,", TileLines(spin, "set_1")[0]);
            Assert.StartsWith("  byte $E7,", TileLines(spin, "set_2")[0]);
            Assert.DoesNotContain("set_3", spin);
        }

        [Fact]
        public void TilesetSkipsOuterBorder()
        {
            Color[] colours = { Color.Red, Color.Lime, Color.Blue, Color.White };
            // Black lines at 0, 17 and 34 form a 1-pixel outer border plus 1-pixel separators, so
            // -ob 1 and -b 1 put tiles at offsets 1 and 18.
            string file = Draw("grid.png", 35, 35, (x, y) => x % 17 == 0 || y % 17 == 0 ? Color.Black : colours[(x - 1) / 17 + 2 * ((y - 1) / 17)]);
            string[] spin = Convert(file, "-ts", "-b", "1", "-ob", "1");

            // Expected first bytes for red, lime, blue and white, matched against every row of
            // each tile.
            string[] first = { "$EC", "$3C", "$8C", "$E7" };
            for (int i = 0; i < 4; i++)
                Assert.All(TileLines(spin, "grid_" + i), row => Assert.Equal("  byte " + string.Join(", ", Enumerable.Repeat(first[i], 16)), row));
            Assert.DoesNotContain("grid_4", spin);
        }

        [Theory]
        [InlineData("-hs", "3", "$1C")]
        [InlineData("-supersat", null, "$6C")]
        [InlineData("-satt", "255", "$E4")]
        public void ColourRulesChangeTheByte(string flag, string value, string expected)
        {
            // A null value marks a flag that takes no argument.
            string[] args = value == null ? new[] { P("red16.png"), "-t", flag } : new[] { P("red16.png"), "-t", flag, value };
            Assert.StartsWith("  byte " + expected + ",", TileLines(Convert(args), "red16")[0]);
        }

        [Fact]
        public void MainWritesSpinBesideInfileOrToOutfile()
        {
            string file = Draw("out.png", 16, 16, (x, y) => Color.Red);
            // With no outfile, the output goes beside the infile with a .spin extension.
            RunMain(file, "-t");
            Assert.Contains(RedTile, File.ReadAllText(P("out.spin")));

            RunMain(file, P("named.txt"), "-t");
            Assert.Contains(RedTile, File.ReadAllText(P("named.txt")));
        }

        [Fact]
        public void MainClipboardWritesNoFile()
        {
            // -cb sends the text to the clipboard even when an outfile is named.
            RunMain(P("red16.png"), P("clip.spin"), "-t", "-cb");
            Assert.False(File.Exists(P("clip.spin")));
            Assert.Contains(RedTile, Clipboard.GetText());
        }

        [Fact]
        public void MainWithNoArgumentsPrintsUsage()
        {
            string output = RunMain();
            Assert.Contains("Usage: XVIDEO infile [outfile] [arguments]", output);
            Assert.DoesNotContain("ERROR", output);
        }

        [Theory]
        [InlineData("Conflicting conversion mode flags!", "red16.png", "-t", "-s")]
        [InlineData("-hs/hueshift: Expected a value in range 0-15.", "red16.png", "-t", "-hs", "16")]
        [InlineData("Unrecognized attrubute \"-x\"!", "red16.png", "-t", "-x")]
        [InlineData("Infile not specified or specified after attributes", "-t", "red16.png")]
        [InlineData("Too many filenames specified!", "red16.png", "a.spin", "b.spin", "-t")]
        [InlineData("-b/border: Expected a value.", "red16.png", "-ts", "-b")]
        [InlineData("-tk/transparencykey: Expected RGB color, eg. #A0F000", "red16.png", "-t", "-tk", "#12")]
        [InlineData("Tile size must be 16x16. Input file is 8x8.", "small.png", "-t")]
        [InlineData("Tileset bitmap must be 16x16 or larger!", "small.png", "-ts")]
        [InlineData("Couldn't open infile", "missing.png", "-t")]
        public void MainReportsErrorsAsOneLine(string message, params string[] args)
        {
            // Arguments without a leading dash are turned into paths inside Dir.
            string output = RunMain(args.Select(arg => arg.StartsWith("-") ? arg : P(arg)).ToArray());
            Assert.Contains("\nERROR: " + message, output);
            // Each failure must produce exactly one ERROR line.
            Assert.Equal(1, output.Split('\n').Count(line => line.StartsWith("ERROR")));
            // No .spin file may be left for the first non-flag argument.
            Assert.False(File.Exists(P(Path.ChangeExtension(args.First(arg => !arg.StartsWith("-")), ".spin"))));
        }

        [Fact]
        public void LZCompressorReferencesRepeatsAndKeepsShortData()
        {
            // Six 7s become one literal 7 followed by 15, 5, 0 covering the other five.
            Assert.Equal(new byte[] { 7, 15, 5, 0 }, LZCompressor.Compress(new byte[] { 7, 7, 7, 7, 7, 7 }));
            // Three distinct bytes have no repeat to reference and come back unchanged.
            Assert.Equal(new byte[] { 1, 2, 3 }, LZCompressor.Compress(new byte[] { 1, 2, 3 }));
            // A run longer than 255 bytes is split, and a literal 15 is escaped as 15, 0.
            Assert.Equal(new byte[] { 7, 15, 255, 0, 15, 44, 0 }, LZCompressor.Compress(Enumerable.Repeat((byte)7, 300).ToArray()));
            // A lone literal 15 is escaped with a following 0.
            Assert.Equal(new byte[] { 15, 0, 1 }, LZCompressor.Compress(new byte[] { 15, 1 }));
        }
    }
}
