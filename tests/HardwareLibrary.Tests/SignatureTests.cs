/*
 * Builds two-stroke signatures in the text form of each pad and checks that Utilities decodes
 * them. GetBitmap and the Bmp, JPG and PCL savers must yield ink, counted by Ink as dark pixels,
 * while unreadable input is refused with no file written; the PCL file is read back with PclInk
 * and compared pixel by pixel with GetBitmap's drawing. ShowSignature is checked through
 * ICipScreen fakes handed out by Views and the messages they receive from MessageBus. Each test
 * instance works in its own temporary folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using CipDevice.Interface;
using CipEiServerWpf.Interfaces;
using Messaging;
using Messaging.Messages;
using Xunit;

namespace HardwareLibrary.Tests
{
    public sealed class SignatureTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test writes into its own folder; the
        /// N format gives the Guid as bare hex digits.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "offline-signatures-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SignatureSavedAsBmpHasInk()
        {
            string file = Path.Combine(_folder, "sig.bmp");

            // D210 is not a case of Signature, so it takes the default caret-separated form.
            Assert.True(Utilities.SaveSignatureAsBmp(Signature("D210"), file));

            using (var saved = new Bitmap(file))
            {
                Assert.Equal(ImageFormat.Bmp, saved.RawFormat);
                Assert.True(Ink(saved) > 20);
            }
        }

        /// <summary>
        /// A920 and the ARIES pads are drawn with SelectedPINPad.D210, the rest with Default; D210,
        /// MT30, A920, ARIES6 and ARIES8 all use the default caret form.
        /// </summary>
        [Theory]
        [InlineData("Ingenico", SelectedPINPad.Default)]
        [InlineData("IngenicoLong", SelectedPINPad.Default)]
        [InlineData("iSC250", SelectedPINPad.Default)]
        [InlineData("RBA", SelectedPINPad.Default)]
        [InlineData("Magtek", SelectedPINPad.Default)]
        [InlineData("D210", SelectedPINPad.Default)]
        [InlineData("MT30", SelectedPINPad.Default)]
        [InlineData("A920", SelectedPINPad.D210)]
        [InlineData("ARIES6", SelectedPINPad.D210)]
        [InlineData("ARIES8", SelectedPINPad.D210)]
        [InlineData("Clover", SelectedPINPad.Default)]
        [InlineData("TransLink", SelectedPINPad.Default)]
        public void GetBitmapDrawsEachPadFormat(string pad, SelectedPINPad pinPad)
        {
            using (Bitmap bitmap = Utilities.GetBitmap(Signature(pad), pinPad))
                Assert.True(Ink(bitmap) > 50, pad + " drew no signature");
        }

        [Theory]
        [InlineData("jpg")]
        [InlineData("pcl")]
        public void SignatureSavedAsJpgOrPclHasInk(string kind)
        {
            // The sub folder does not exist yet, so the save must create it before it can return
            // true.
            string file = Path.Combine(_folder, "sub", "sig." + kind);

            Assert.True(kind == "jpg" ? Utilities.SaveSignatureAsJPG(Signature("Magtek"), file) : Utilities.SaveSignatureAsPCL(Signature("Magtek"), file));

            if (kind == "jpg")
                using (var saved = new Bitmap(file))
                    Assert.True(Ink(saved) > 20);
            else
                using (Bitmap drawn = Utilities.GetBitmap(Signature("Magtek")))
                {
                    // The PCL file is compared with the pixels GetBitmap draws: every pixel whose
                    // red channel is 0 counts as black.
                    var black = new HashSet<Point>(Enumerable.Range(0, drawn.Width * drawn.Height).Select(i => new Point(i % drawn.Width, i / drawn.Width)).Where(p => drawn.GetPixel(p.X, p.Y).R == 0));
                    Assert.True(black.Count > 20);
                    Assert.True(black.SetEquals(PclInk(File.ReadAllBytes(file))), "the PCL rows are not the drawn signature");
                }
        }

        /// <summary>
        /// Rows: an empty string, a MAIP prefix followed by text that is not Base64, and a caret
        /// list with 65535 coordinates.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("MAIP:not base64!")]
        [InlineData("10,10^65535,65535^~")]
        public void UnreadableSignatureIsNotSaved(string signature)
        {
            string file = Path.Combine(_folder, "bad.bmp");

            Assert.False(Utilities.SaveSignatureAsBmp(signature, file));
            Assert.False(Utilities.SaveSignatureAsJPG(signature, file));
            // Neither format may leave a file behind after refusing the signature.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ShowSignatureHandsItToTheScreen()
        {
            var ei = Setup.NewEasyIntegrator();
            var screen = new Screen();
            Views.Screen = () => screen;
            // The screen keeps the signature from the SignatureCaptured message, and ShowDialog
            // records what it holds then, so Shown only matches if the message came before the
            // dialog.
            MessageBus.Receive<SignatureCaptured>(screen, m => screen.Received = m.Signature);
            try
            {
                new Utilities(ei).ShowSignature(Signature("Magtek"));
            }
            finally
            {
                MessageBus.UnRegister<SignatureCaptured>(screen);
            }

            Assert.Equal(new[] { Signature("Magtek") }, screen.Shown);
        }

        [Fact]
        public void ShowSignatureReportsAScreenThatFails()
        {
            var ei = Setup.NewEasyIntegrator();
            var screen = new Screen { Fails = true };
            Views.Screen = () => screen;
            Exception shown = null;
            // ShowSignature must catch the screen's exception and pass it on as ShowException,
            // since a throw here would fail the test.
            MessageBus.Receive<ShowException>(screen, m => shown = m.Exception);
            try
            {
                new Utilities(ei).ShowSignature(Signature("Magtek"));
            }
            finally
            {
                MessageBus.UnRegister<ShowException>(screen);
            }

            Assert.Contains("no display", shown.Message);
        }

        private sealed class Screen : ICipScreen
        {
            public string Received;
            public bool Fails;
            public readonly List<string> Shown = new List<string>();

            public bool? DialogResult { get { return true; } }

            public bool? ShowDialog()
            {
                if (Fails) throw new InvalidOperationException("no display");
                Shown.Add(Received);
                return true;
            }
        }

        private static readonly Point[] Stroke = { new Point(20, 20), new Point(60, 40), new Point(100, 25), new Point(140, 60), new Point(180, 30), new Point(220, 90) };

        /// <summary>
        /// A signature of two strokes in the form of the pad.
        /// </summary>
        private static string Signature(string pad)
        {
            // The second stroke is the first moved by (150, 40): (20,20) becomes (170,60).
            Point[] second = Stroke.Select(p => new Point(p.X + 150, p.Y + 40)).ToArray();
            switch (pad)
            {
                case "Ingenico":
                    return IngenicoLegacy(Stroke.Concat(second).ToArray());
                case "IngenicoLong":
                    // One long zigzag of 400 points, 4 apart in X and 40 apart in Y, with X
                    // running from 20 to 1616.
                    return IngenicoLegacy(Enumerable.Range(0, 400).Select(i => new Point(20 + i * 4, 20 + i % 2 * 40)).ToArray());
                case "iSC250":
                    return "iSC250:" + Base64(IngenicoLegacy(Stroke.Concat(second).ToArray()));
                case "RBA":
                    // Each point becomes three characters from ThreeBytes, the strokes are joined
                    // by ~, and the whole is Base64 after RBADEVICEPRESIG.
                    return Utilities.RBADEVICEPRESIG + Base64(string.Concat(Stroke.Select(ThreeBytes)) + "~" + string.Concat(second.Select(ThreeBytes)));
                case "Magtek":
                    // Each point is two bytes, X then Y, with the point (0,255) placed between the
                    // two strokes.
                    var bytes = Stroke.Concat(new[] { new Point(0, 255) }).Concat(second).SelectMany(p => new[] { (byte)p.X, (byte)p.Y });
                    return "MAIP:" + Convert.ToBase64String(bytes.ToArray());
                case "Clover":
                    var data = new MemoryStream();
                    using (var writer = new BinaryWriter(data))
                    {
                        // BinaryWriter writes these as little-endian 32-bit integers; the third,
                        // 2, matches the two lines written below, each a count and then X,Y pairs
                        // scaled by 4.
                        writer.Write(0);
                        writer.Write(1000);
                        writer.Write(2);
                        foreach (var line in new[] { Stroke, second })
                        {
                            writer.Write(line.Length);
                            foreach (var p in line.Select(p => new Point(p.X * 4, p.Y * 4))) { writer.Write(p.X); writer.Write(p.Y); }
                        }
                    }
                    return Utilities.CLOVERPRESIG + Convert.ToBase64String(data.ToArray());
                case "TransLink":
                    // Only the first stroke is drawn, in black on a white 300 by 150 PNG, sent as
                    // Base64 after PRECIDIAPRESIG.
                    using (var image = new Bitmap(300, 150))
                    using (var graphics = Graphics.FromImage(image))
                    using (var png = new MemoryStream())
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawLines(new Pen(Color.Black, 2), Stroke);
                        image.Save(png, ImageFormat.Png);
                        return Utilities.PRECIDIAPRESIG + Convert.ToBase64String(png.ToArray());
                    }
                default:
                    // The text reads 20,20^60,40^...^220,90^0,65535^~,~^170,60^... before Base64.
                    string pax = string.Join("^", Stroke.Select(p => p.X + "," + p.Y)) + "^0,65535^~,~^" + string.Join("^", second.Select(p => p.X + "," + p.Y));
                    return pad + ":" + Base64(pax);
            }
        }

        /// <summary>
        /// The older Ingenico form: an absolute point (4 characters from 0x60), then 9-bit moves (3 characters),
        /// with the 12 characters of the approval (here blanks) put in at the prime places.
        /// </summary>
        private static string IngenicoLegacy(Point[] points)
        {
            var raw = new StringBuilder();
            Point first = points[0];
            // Four characters for the first point: 0x60 plus bits 9 and 10 of X and Y, then 0x20
            // plus bits 3 to 8 of X, of Y, and the low three bits of both; (20,20) gives 0x60,
            // 0x22, 0x22 and 0x44.
            raw.Append((char)(0x60 + (((first.X >> 9) & 3) << 2) + ((first.Y >> 9) & 3))).Append((char)(0x20 + ((first.X >> 3) & 0x3F)))
               .Append((char)(0x20 + ((first.Y >> 3) & 0x3F))).Append((char)(0x20 + ((first.X & 7) << 3) + (first.Y & 7)));
            for (int i = 1; i < points.Length; i++)
            {
                // Moves are kept to 9 bits, so negatives wrap: from (60,40) to (100,25) dy is -15,
                // stored as 497.
                int dx = (points[i].X - points[i - 1].X) & 0x1FF, dy = (points[i].Y - points[i - 1].Y) & 0x1FF;
                raw.Append((char)(0x20 + (dx >> 3))).Append((char)(0x20 + (dy >> 3))).Append((char)(0x20 + ((dx & 7) << 3) + (dy & 7)));
            }
            // Inserting in rising order leaves each blank at its listed index of the final string;
            // the last, at 47, needs at least 12 points, or Insert throws.
            foreach (int place in new[] { 0, 3, 6, 9, 14, 17, 22, 25, 30, 37, 40, 47 })
                raw.Insert(place, ' ');
            return raw.ToString();
        }

        private static string ThreeBytes(Point p)
        {
            // The same three-character split as the legacy moves, on an absolute point: (20,20)
            // gives 0x22, 0x22 and 0x44.
            return new string(new[] { (char)(0x20 + (p.X >> 3)), (char)(0x20 + (p.Y >> 3)), (char)(0x20 + ((p.X & 7) << 3) + (p.Y & 7)) });
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static int Ink(Bitmap bitmap)
        {
            int dark = 0;
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                    if (bitmap.GetPixel(x, y).GetBrightness() < 0.6) dark++;
            return dark;
        }

        /// <summary>
        /// The pixels set in the raster rows (ESC*b{n}W then n bytes, the leftmost pixel the high bit) of a PCL file.
        /// </summary>
        private static List<Point> PclInk(byte[] pcl)
        {
            // ISO-8859-1 maps each byte to one character, so indexes in text are also indexes into
            // pcl.
            string text = Encoding.GetEncoding(28591).GetString(pcl);
            Assert.StartsWith("\u001b*r0F", text);
            var set = new List<Point>();
            int row = 0;
            // Each ESC*b is one raster row; the search resumes after the row's bytes, so raster
            // data is not scanned as commands.
            for (int at = text.IndexOf("\u001b*b"); at >= 0; at = text.IndexOf("\u001b*b", at), row++)
            {
                int w = text.IndexOf('W', at);
                int count = int.Parse(text.Substring(at + 3, w - at - 3));
                for (int x = 0; x < count * 8; x++)
                    if ((pcl[w + 1 + x / 8] & (0x80 >> (x % 8))) != 0) set.Add(new Point(x, row));
                at = w + 1 + count;
            }
            return set;
        }
    }
}
