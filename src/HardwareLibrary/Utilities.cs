/*
 * Renders payment-terminal signature strings into bitmaps, saves them as BMP, JPEG or PCL files,
 * or shows them on a screen. A signature's prefix (or, for PAX Android devices, the device itself)
 * selects a SelectedPINPad, and GetBitmap sends the string to one decoder per pad, each drawing
 * strokes with GDI+. The Ingenico text path has two steps that share static state:
 * GetValuesFromSignature fills the point arrays, bounds and approval text, and IngenicoDraw then
 * reads them, so the parse must run right before the draw. The save methods resolve the target
 * path, build the bitmap, then resize or rasterize it, and they log failures and return false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CipDevice.Interface;
using CipEiServerWpf.Interfaces;
using CipEiServerWpf.Interfaces.Utilities;
using IOC;
using Messaging;
using Messaging.Messages;
using SimpleInjector.Lifestyles;

// ReSharper disable once CheckNamespace

namespace HardwareLibrary
{
    // ReSharper disable once InconsistentNaming
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Utilities : IUtilities
    {
        /// <summary>
        /// Supplies the logger that ShowSignature uses when it fails.
        /// </summary>
        private readonly IEasyIntegrator _easyIntegrator;
        /// <summary>
        /// These flags and the reduction value are static but exposed through instance properties,
        /// so a value set through any instance is seen by all instances.
        /// </summary>
        private static bool _requestAgain = true;
        private static bool _showDialog = true;
        /// <summary>
        /// Percentage by which saved BMP and JPEG images shrink from the picture-box size. The save
        /// methods reset it to 60 when it is outside 0–100. At 60, a 512 × 207 box becomes 205 ×
        /// 83.
        /// </summary>
        private static int m_SignatureReduction = 60;
        private static bool _signatureCanceled = false;

        /// <summary>
        /// Canvas sizes in pixels. The default size is used for Ingenico, Magtek, D210 and MT30
        /// data. The A920 and Aries sizes are used only in PaxDraw. The save methods use the
        /// default height for every pad.
        /// </summary>
        private const int DefaultPictureBoxWidth = 512;
        private const int DefaultPictureBoxHeight = 207;
        private const int A920PictureBoxWidth = 600;
        private const int A920PictureBoxHeight = 600;
        private const int AriesPictureBoxWidth = 1000;
        private const int Aries6PictureBoxHeight = 270;
        private const int Aries8PictureBoxHeight = 400;

        #region Ingenico Captured Signature Coordinates
        /// <summary>
        /// Bounds that ScaleX and ScaleY map onto the canvas. GetValuesFromSignature sets them to
        /// 0..1899 by 0..383, and GetBitmap lowers the maxima to 450 and 150 for iSC250 data.
        /// </summary>
        private static int xMax = 0;
        private static int xMin = 0;
        private static int yMax = 0;
        private static int yMin = 0;
        /// <summary>
        /// Count of filled entries in x and y, including the (-11,-11) stroke-break markers.
        /// </summary>
        private static int _numPoints = 0;
        /// <summary>
        /// Positions used to strip interleaved approval characters: entry i, offset by i - 1,
        /// locates the i-th approval character in the encoded Ingenico string (positions 0, 3, 6,
        /// 9, 14, ...).
        /// </summary>
        private readonly static int[] _primes = {
            1,3,5,7,11,13,17,19,23,29,31,37
        };
        #endregion

        /// <summary>
        /// Index 0 and every pen-up hold -11 in both arrays, and IngenicoDraw treats that pair as
        /// the start of a new stroke.
        /// </summary>
        private static int[] x;               // x-coordinates from points of captured signature
        private static int[] y;               // y-coordinates from points of captured signature
        /// <summary>
        /// Set by GetApproval during parsing and printed by IngenicoDraw near the bottom-left of
        /// the image.
        /// </summary>
        private static string approval = "";  // Approval added to captured signature

        /// <summary>
        /// GDI+ scale applied by MagtekDraw, PaxDraw and CloverDraw, so a device coordinate c is
        /// drawn at 1.6 × c pixels; a Magtek byte of 200 ends up at 320.
        /// </summary>
        private const float PCL_SHOW_SCALE = 1.6f;

        #region Client Signature Types
        /// <summary>
        /// Prefixes matched at the start of a signature string. Each ends with ':' because PaxDraw
        /// cuts its prefix at the first colon, and only colon-terminated prefixes can match its
        /// switch.
        /// </summary>
        internal const string PRESIGNATURE = "MAIP:";
        private const string ISC250PRESIG = "iSC250:";
        public const string RBADEVICEPRESIG = "RBADevice:";
        public const string MT30PRESIG = "MT30:";
        public const string D210PRESIG = "D210:";
        public const string A920PRESIG = "A920:";
        public const string ARIES6PRESIG = "ARIES6:";
        public const string ARIES8PRESIG = "ARIES8:";
        public const string CLOVERPRESIG = "CLOVER:";
        public const string PRECIDIAPRESIG = "TransLink:";
        /// <summary>
        /// Horizontal factor PaxDraw applies to prefixes it does not list, MT30 among them: an x of
        /// 100 becomes 200 before the 1.6 scale.
        /// </summary>
        private const double _mt30XMultiplier = 2;
        #endregion

        #region Properties
        /// <summary>
        /// Reads and writes the same static field as SignatureReduction.
        /// </summary>
        public int M_SignatureReduction
        {
            get { return m_SignatureReduction; }
            set { m_SignatureReduction = value; }
        }

        public bool signatureCanceled
        {
            get { return _signatureCanceled; }
            set { _signatureCanceled = value; }
        }

        public bool requestAgain
        {
            get { return _requestAgain; }
            set { _requestAgain = value; }
        }


        public bool showDialog
        {
            get { return _showDialog; }
            set { _showDialog = value; }
        }

        public int SignatureReduction
        {
            get { return m_SignatureReduction; }
            set { m_SignatureReduction = value; }
        }
        #endregion

        /// <summary>
        /// Keeps the integrator only for its logger; all drawing and saving members are static and
        /// do not touch it.
        /// </summary>
        public Utilities(IEasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Shows the raw signature string on a screen resolved from the container. The work runs
        /// through ThreadGuard.RunSta inside a thread-scoped lifestyle scope, which lets
        /// thread-scoped registrations resolve.
        /// </summary>
        public void ShowSignature(string signature)
        {
            try
            {
                ThreadGuard.RunSta(() =>
                {
                    using (ThreadScopedLifestyle.BeginScope(Kernel.Container))
                    {
                        var britetecScreen = Kernel.Container.GetInstance<ICipScreen>();
                        // The signature reaches listeners as a SignatureCaptured message; the
                        // screen object itself is given no argument.
                        MessageBus.Send(new SignatureCaptured
                        {
                            Signature = signature
                        });
                        MessageBus.Send(new UpdateProgressLabel
                        {
                            Text = "Display Signature"
                        });
                        britetecScreen.ShowDialog();
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure, including a decode error, is logged and raised as a ShowException
                // message instead of propagating to the caller.
                _easyIntegrator.Log.log(string.Format("Exception in Utilities.ShowSignature : {0}", ex.Message), Verbosity.Exception);
                MessageBus.Send(new ShowException
                {
                    Exception = new Exception("Unable to show signature. Probably wrong format. Error " + ex.Message)
                });
            }
        }

        #region SaveSignatureAsBmp
        /* ********************************************************************************
         *  Function Name: SaveSignatureAsBmp
         *  
         *  Description: This function saves the signature into an Bitmap file.
         *      If OPOS_SCALEING is disabled, the bmp image will be saved with a lower
         *      resolution.
         *      
         *      To maintain scaling, the image is resized to the original resolution. 
         *      The image is then drawn to a new bitmap with the correct scaling done in the. 
         *      graphics object.
         *      
         *      The new Bitmap is created to resize the image to a smaller size. This prevents
         *      the image from being stretched.
         */
        public static bool SaveSignatureAsBmp(string signature, string fileName)
        {
            // The log entry is sent before the empty check, so even a rejected call is logged.
            MessageBus.Send(new LogMessage
            {
                Text = String.Format("Saving signature as BMP to file: {0}", fileName)
            });

            // Null, empty or whitespace input returns false without touching the file system.
            if (string.IsNullOrWhiteSpace(signature))
                return false;
            // Detection runs once, outside the try, and through ref strips any MAIP: or TransLink:
            // prefix. Passing the resolved pad to GetBitmap keeps it from detecting again on the
            // stripped string, which could select a different pad.
            SelectedPINPad selectedPINPad = DetermineSelectedPinpad(ref signature);
            try
            {
                // The name is sanitized and resolved against the original working directory, and
                // any missing parent folders are created before drawing.
                fileName = StaticMethods.SanitizePath(fileName);
                string filepath = FilePathHelper.GetPathFromOriginalWorkingDirectory(fileName);
                DirectoryInfo dir = Directory.GetParent(filepath);
                if (!Directory.Exists(dir.FullName)) Directory.CreateDirectory(dir.FullName);

                using (Bitmap signatureBitmap = GetBitmap(signature, selectedPINPad))
                {
                    // An out-of-range reduction is reset to 60, and the reset stays in the shared
                    // static field for later calls.
                    if (m_SignatureReduction < 0 || m_SignatureReduction > 100)
                    {
                        m_SignatureReduction = 60;
                    }
                    // At 60%, width 512 × 0.4 = 204.8 and height 207 × 0.4 = 82.8, which
                    // Convert.ToInt16 rounds to 205 × 83; Clover's 286 gives 114. A reduction of
                    // 100 gives 0 × 0, which the Bitmap constructor rejects, so the catch returns
                    // false.
                    var width = Convert.ToInt16((GetPictureBoxWidth(selectedPINPad)) * (1 - (m_SignatureReduction / 100d)));
                    // Height always comes from the default box, even for the A920 and Aries
                    // canvases, so their images are resized into this frame too.
                    var height = Convert.ToInt16(DefaultPictureBoxHeight * (1 - (m_SignatureReduction / 100d)));

                    Size reducedSize = new Size(width, height);

                    using (Bitmap newBitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                    using (Graphics graphics = Graphics.FromImage(newBitmap))
                    {
                        //set the correct scaling to match the old image resolution.
                        graphics.ScaleTransform(40, 40);
                        graphics.DrawImage(newBitmap, new Point(0, 0));

                        //resize to slightly smaller bitmap
                        using (Bitmap resizedBitmap = new Bitmap(signatureBitmap, reducedSize))
                        {
                            // The file written is the resized copy of the signature bitmap, in BMP
                            // format, replacing any existing file.
                            resizedBitmap.Save(filepath, ImageFormat.Bmp);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = String.Format("Exception in Utilities.SaveSignatureAsBmp : {0}", x.Message)
                });
 
                return false; //error occurred return false (not created)
            }

            return true; //if here, then we are good!
        }//SaveSignatureAsBmp
        #endregion

        /// <summary>
        /// Parses a hex literal such as "70" into 112. GetValuesFromSignature uses it for every
        /// marker and mask.
        /// </summary>
        private static int HexToDecimal(string hex)
        {
            return Int32.Parse(hex, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Deletes the approval characters that GetApproval reads, one per entry of _primes. Each
        /// Remove shortens the string, so the indices 0, 2, 4, 6, 10, ... used in turn match
        /// original positions 0, 3, 6, 9, 14, and so on. Once the string is no longer than the next
        /// prime, the last character is removed instead. Any exception returns an empty string,
        /// which later draws a blank white bitmap.
        /// </summary>
        private static string GetRawSignature(string signature)
        {
            string im = signature;

            try
            {
                for (int i = 0; i < 12; i++)
                {
                    if (im.Length > _primes[i])
                        im = im.Remove(_primes[i] - 1, 1);
                    else
                        im = im.Remove(im.Length - 1, 1);   // remove the last character
                }
            }
            catch (Exception x)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = String.Format("Exception in Utilities.GetRawSignature - {0}", x.Message)
                });
                return String.Empty;
            }

            return im;
        }
        /// <summary>
        /// Collects up to 12 characters at positions _primes[i] + i - 1 of the untouched string.
        /// For "ABCDEFGHIJ" that gives "ADGJ", because position 14 and beyond are past the end.
        /// </summary>
        private static string GetApproval(string signature)
        {
            string ap = "";

            for (int i = 0; i < 12; i++)
            {
                if (signature.Length > _primes[i] + (i - 1))
                    ap += signature[_primes[i] + (i - 1)];
            }
            return ap;
        }
        /// <summary>
        /// Decodes Ingenico text into the x and y arrays. Each character is a byte code: 0x70 is a
        /// pen-up, 0x60–0x6F starts a four-byte absolute point, and any other value starts a
        /// three-byte relative move. Each payload byte has 0x20 subtracted before its bits are
        /// combined.
        /// </summary>
        private static void GetValuesFromSignature(string signature)
        {
            var allpoints = "";
            var nvalue = "";
            // The buffer is at least four slots longer than the data, so lookahead reads up to
            // three bytes past the last character land on zeros and stay in range.
            int size = Math.Max(1000, signature.Length + 4);
            int[] nVar = new int[size];

            x = new int[size];
            y = new int[size];
            int i, j, k, l, m, n, p, q, xpos, ypos;
            Int16 z, z2;

            string signature2 = GetRawSignature(signature);
            // Approval text is read from the unstripped signature, because GetRawSignature has
            // already removed those characters from signature2.
            approval = GetApproval(signature);

            xpos = 0;
            ypos = 0;
            n = signature2.Length;

            // Casting to byte keeps only the low 8 bits of each UTF-16 character.
            for (i = 0; i < n; i++)
                nVar[i] = (byte)signature2[i];

            // Slot 0 always holds a pen-up marker, so drawing starts at index 1.
            _numPoints = 0;
            x[_numPoints] = -11;
            y[_numPoints] = -11;
            _numPoints++;
            j = 0;

            while (j < n)
            {
                allpoints += nVar[j] + ",";
                if (nVar[j] == HexToDecimal("70"))
                {
                    // A pen-up stores the -11 marker and resets the running position to zero, so
                    // the next relative move starts from the origin.
                    x[_numPoints] = -11;
                    y[_numPoints] = -11;
                    nvalue = nvalue + x[_numPoints] + "/" + y[_numPoints] + ",";
                    _numPoints++;
                    xpos = 0;
                    ypos = 0;
                }
                else if (nVar[j] >= HexToDecimal("60") && nVar[j] < HexToDecimal("70"))
                {
                    // For an absolute point, x takes bits 2–3 of the lead byte as bits 9–10, byte
                    // j+1 as bits 3 and up, and bits 3–5 of byte j+3 as bits 0–2.
                    l = nVar[j] - (HexToDecimal("60"));
                    l = l & (HexToDecimal("C"));
                    l = l << 7;
                    m = nVar[j + 1] - (HexToDecimal("20"));
                    m = m << 3;
                    p = nVar[j + 3] - (HexToDecimal("20"));
                    p = p & (HexToDecimal("38"));
                    p = p >> 3;
                    xpos = (l + m) | p;

                    // y takes bits 0–1 of the lead byte as bits 9–10, byte j+2 as bits 3 and up,
                    // and bits 0–2 of byte j+3 as bits 0–2. For example, lead 0x61, j+2 0x21 and
                    // j+3 0x25 give y = 512 + 8 + 5 = 525.
                    m = nVar[j] - (HexToDecimal("60"));
                    m = m & HexToDecimal("3");
                    m = m << 9;
                    q = nVar[j + 2] - (HexToDecimal("20"));
                    q = q << 3;
                    p = nVar[j + 3] - (HexToDecimal("20"));
                    p = p & (HexToDecimal("7"));
                    ypos = m + q + p;

                    // Together with the j += 1 at the end of the loop, an absolute point uses four
                    // bytes.
                    j += 3;
                    x[_numPoints] = xpos;
                    y[_numPoints] = ypos;
                    nvalue = nvalue + x[_numPoints] + "/" + y[_numPoints] + ",";
                    _numPoints++;
                }
                else
                {
                    // For a relative move, dx combines byte j shifted left 3 with bits 3–5 of byte
                    // j+2, and dy combines byte j+1 shifted left 3 with bits 0–2 of byte j+2. That
                    // gives two deltas from three bytes.
                    k = nVar[j] - (HexToDecimal("20"));
                    k = k << 3;
                    m = nVar[j + 2] - (HexToDecimal("20"));
                    m = m & (HexToDecimal("38"));
                    m = m >> 3;
                    // Shifting left then right by 7 in a 16-bit value sign-extends a 9-bit delta:
                    // 511 becomes -1 and 256 becomes -256, so deltas run from -256 to 255.
                    z = (Int16)(k + m);
                    z = (Int16)(z << 7);
                    z = (Int16)(z >> 7);
                    j++;

                    k = nVar[j] - (HexToDecimal("20"));
                    k = k << 3;
                    m = nVar[j + 1] - (HexToDecimal("20"));
                    m = m & HexToDecimal("7");
                    z2 = (Int16)(k + m);
                    z2 = (Int16)(z2 << 7);
                    z2 = (Int16)(z2 >> 7);
                    j++;
                    xpos += z;
                    ypos += z2;
                    // Points that would fall below zero on either axis are left out of the arrays,
                    // but the running position keeps the move.
                    if ((xpos >= 0) && (ypos >= 0))
                    {
                        x[_numPoints] = xpos;
                        y[_numPoints] = ypos;
                        nvalue = nvalue + x[_numPoints] + "/" + y[_numPoints] + ",";
                        _numPoints++;
                    }
                }
                j += 1;
            }

            xMin = 0; yMin = 0;                          // smaller size of bitmap = 1899 x 383
            xMax = 1899;
            yMax = 383;
        }
        #region Get bitmap image of signature
        /// <summary>
        /// Returns a new bitmap for the signature, or null for TransArmor and any pad without a
        /// case. When pinpad is Default it detects the pad itself and strips any MAIP: or
        /// TransLink: prefix, so callers that already ran DetermineSelectedPinpad must pass its
        /// result. The caller owns and disposes the returned bitmap.
        /// </summary>
        public static Bitmap GetBitmap(string signature, SelectedPINPad pinpad = SelectedPINPad.Default)
        {
            if (pinpad == SelectedPINPad.Default)
                pinpad = DetermineSelectedPinpad(ref signature);

            switch (pinpad)
            {
                case SelectedPINPad.D210:
                    return PaxDraw(signature);
                case SelectedPINPad.Clover:
                    return CloverDraw(signature);
                case SelectedPINPad.Ingenico:
                    // iSC250 data is base64 text after its prefix. The decoded text may itself
                    // carry the RBADevice prefix, which is checked next.
                    var isc250 = signature.StartsWith(ISC250PRESIG);
                    if (isc250) signature = Encoding.UTF8.GetString(Convert.FromBase64String(signature.Substring(ISC250PRESIG.Length)));
                    if (signature.StartsWith(RBADEVICEPRESIG))
                    {
                        // RBADevice payloads are decoded from base64 and passed as ASCII bytes to
                        // IngenicoSignature to load and draw; they skip the point parser below.
                        signature = Encoding.UTF8.GetString(Convert.FromBase64String(signature.Substring(RBADEVICEPRESIG.Length)));
                        var signatureBytes = Encoding.ASCII.GetBytes(signature);
                        IngenicoSignature.Load(signatureBytes, signature.Length);
                        return IngenicoSignature.Draw();
                    }
                    // Unprefixed text is decoded from base64 only when
                    // StaticMethods.IsBase64String accepts it; otherwise it is parsed as it is.
                    if (StaticMethods.IsBase64String(signature)) signature = Encoding.UTF8.GetString(Convert.FromBase64String(signature));
                    GetValuesFromSignature(signature);
                    // Replaces the 1899 × 383 bounds set by the parser with 450 × 150, so an
                    // iSC250 x of 450 maps to the full 512-pixel width.
                    if (isc250) {
                        xMax = 450;
                        yMax = 150;
                    }
                    return IngenicoDraw();
                case SelectedPINPad.Magtek:
                    return MagtekDraw(signature);
                case SelectedPINPad.TransLink:
                    {
                        MemoryStream bitmapStream = new MemoryStream(); // left open: the bitmap reads from it for as long as it is used
                        // TransLink data is a base64-encoded image that GDI+ decodes directly;
                        // nothing is drawn.
                        byte[] bytes = Convert.FromBase64String(signature);
                        bitmapStream.Write(bytes, 0, bytes.Length);
                        return new Bitmap(bitmapStream);
                    }
                default:
                    return null;
            }
        }//GetBitmap
        #endregion

        #region IngenicoDraw
        /**IngenicoDraw*******************************************************
		 * 
		 * Purpose		: Function to draw the captured signature
		 * 
		 **********************************************************************/
        private static int ScaleX(int xVal)
        {
            //factor in the edit binding and picturebox spacing
            double xFactor = DefaultPictureBoxWidth * (xVal - xMin) / (xMax - xMin);
            // The multiply and divide are integer arithmetic and truncate before reaching the
            // double. With bounds 0..1899, x = 950 gives 512 × 950 / 1899 = 256.
            return Convert.ToInt16(Math.Round(xFactor));
        }

        private static int ScaleY(int yVal)
        {
            // Same integer mapping onto the 207-pixel height: y = 191 within 0..383 gives 39537 /
            // 383 = 103. Callers subtract this from 207 so larger y is drawn higher, here at row
            // 104.
            return Convert.ToInt16(Math.Round((double)(DefaultPictureBoxHeight * (yVal - yMin) / (yMax - yMin))));
        }

        /// <summary>
        /// Draws the points left by GetValuesFromSignature on a white 512 × 207 canvas. It joins
        /// consecutive points and starts a new stroke after each (-11,-11) marker. With no parsed
        /// point beyond the first marker it returns the blank canvas.
        /// </summary>
        private static Bitmap IngenicoDraw()
        {
            var bitmap = new Bitmap(DefaultPictureBoxWidth, DefaultPictureBoxHeight, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                using (var pen = new Pen(Color.Black, 2))
                {
                    if (x != null && _numPoints > 1 && pen != null)
                    {
                        // Index 0 is the initial marker, so the first stroke begins at index 1.
                        int xStart = ScaleX(x[1]);
                        int yStart = DefaultPictureBoxHeight - ScaleY(y[1]);
                        for (int i = 2; i < _numPoints; i++)
                        {
                            if (x[i] == -11 && y[i] == -11)
                            {
                                if (i < _numPoints)
                                {
                                    // A marker moves the start to the next point without drawing,
                                    // so no line joins separate strokes.
                                    xStart = ScaleX(x[i + 1]);
                                    yStart = DefaultPictureBoxHeight - ScaleY(y[i + 1]);
                                }
                            }
                            else
                            {
                                graphics.DrawLine(pen, xStart, yStart, ScaleX(x[i]), DefaultPictureBoxHeight - ScaleY(y[i]));
                                xStart = ScaleX(x[i]);
                                yStart = DefaultPictureBoxHeight - ScaleY(y[i]);
                            }
                        }
                        // The approval text is drawn at (1, 177) in 18-point type, near the bottom
                        // of the 207-pixel canvas.
                        using (var font = new Font(FontFamily.GenericSansSerif, 18))
                        using (var brush = new SolidBrush(Color.Black))
                            graphics.DrawString(approval, font, brush, 1, 177);
                        graphics.Save();
                    }
                }
            }

            return bitmap;
        }
        #endregion
        #region MagtekDraw
        /**MagtekDraw**********************************************************
		 * 
		 * Purpose		: Function to draw the captured signature
		 * 
		 **********************************************************************/
        private static Bitmap MagtekDraw(string signature)
        {
            // Magtek data is base64 bytes read as x,y pairs, each coordinate 0–255. The first pair
            // is the start point, so the data needs at least two bytes.
            Bitmap bitmap = new Bitmap(DefaultPictureBoxWidth, DefaultPictureBoxHeight);
            var signatureBytes = Convert.FromBase64String(signature);
            Graphics graphics = Graphics.FromImage(bitmap);
            // The 1.6 scale is set before any drawing, so only y values up to about 129 fall
            // inside the 207-pixel height, while x up to 255 reaches 408 pixels.
            graphics.ScaleTransform(PCL_SHOW_SCALE, PCL_SHOW_SCALE);
            graphics.Clear(Color.White);
            // Set up the pen and brush

            using (var pen = new Pen(Color.Black, 1))
            {
                // Plot the signature data

                Point lastPoint = new Point(signatureBytes[0], signatureBytes[1]);
                int i = 2;

                while (i < signatureBytes.Length)
                {
                    Point currentPoint = new Point(signatureBytes[i], signatureBytes[i + 1]);

                    // A Y of 255 at either end suppresses the segment, which splits strokes; the
                    // point still becomes the next start.
                    if (!(currentPoint.Y == 255 || lastPoint.Y == 255))
                        graphics.DrawLine(pen, lastPoint, currentPoint);
                    lastPoint = currentPoint;
                    i += 2;
                }
            }
            graphics.Dispose();
            return bitmap;
        }
        #endregion

        /// <summary>
        /// Picks the pad in this order: an MT30 or D210 prefix, or any signature when
        /// StaticMethods.IsPaxAndroidDevice is true, gives D210; then CLOVER:, MAIP:, TransLink:, a
        /// ",65535^~" ending, and otherwise Ingenico. A920:, ARIES6: and ARIES8: reach PaxDraw only
        /// through the device check. Only MAIP: and TransLink: are stripped through ref, because
        /// PaxDraw and CloverDraw handle their own prefixes.
        /// </summary>
        private static SelectedPINPad DetermineSelectedPinpad(ref string signature)
        {
            if (signature.StartsWith(MT30PRESIG) || signature.StartsWith(D210PRESIG) || StaticMethods.IsPaxAndroidDevice())
            {
                return SelectedPINPad.D210;
            }
            else if (signature.StartsWith(CLOVERPRESIG))
                return SelectedPINPad.Clover;
            else if (signature.StartsWith(PRESIGNATURE))
            {
                signature = signature.Substring(PRESIGNATURE.Length);
                return SelectedPINPad.Magtek;
            }
            else if (signature.StartsWith(PRECIDIAPRESIG))
            {
                signature = signature.Substring(PRECIDIAPRESIG.Length);
                return SelectedPINPad.TransLink;
            }
            else if (signature.EndsWith(",65535^~"))
                return SelectedPINPad.TransArmor;
            else
                return SelectedPINPad.Ingenico;
        }

        /// <summary>
        /// Writes the bitmap as a PCL raster file: an opening sequence, then for each pixel row an
        /// escape sequence with the row's byte count followed by that row's bits from getLine, then
        /// a closing sequence. It works on a copy of the bitmap, and FileMode.Create replaces any
        /// existing file.
        /// </summary>
        private static void WritePclFile(Bitmap bitmapToConvert, string fileName)
        {
            using (Bitmap bitmap = new Bitmap(bitmapToConvert))
            {
                fileName = StaticMethods.SanitizePath(fileName);
                string filepath = FilePathHelper.GetPathFromOriginalWorkingDirectory(fileName);
                DirectoryInfo dir = Directory.GetParent(filepath);
                if (!Directory.Exists(dir.FullName)) Directory.CreateDirectory(dir.FullName);

                string line2 = (char)0x1B + "*r0F" + (char)0x1B + "*t0300R" + (char)0x1B + "*r1A" + (char)0x1B + "&l0E";
                string line3 = ((char)0x1B + "*rB");

                using (FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs))
                    {
                        WriteString(writer, line2);
                        int height = bitmap.Height;
                        for (int i = 0; i < height; i++)
                        {
                            byte[] rowData = getLine(bitmap, i);

                            // The count in this sequence matches the rowData written after it; a
                            // 512-pixel row gives 64.
                            string line4 = (char)0x1B + "*b" + rowData.Length + "W";
                            WriteString(writer, line4);
                            writer.Write(rowData);
                        }
                        WriteString(writer, line3);
                        writer.Close();
                    }

                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Draws PAX-family data. The prefix is everything up to and including the first ':'. With
        /// no colon the prefix is empty, the default case applies, and the whole string is decoded.
        /// The payload is base64 UTF-8 text read as x,y pairs, with x multiplied by the device
        /// factor and rounded away from zero.
        /// </summary>
        private static Bitmap PaxDraw(string signature)
        {
            var sigPrefix = signature.Substring(0, signature.IndexOf(":") + 1);
            double multiplier;
            int width, height;
            // Each listed prefix sets its own canvas size with a factor of 1; MT30 and unlisted
            // prefixes keep the default size and double x.
            switch (sigPrefix)
            {
                case D210PRESIG:
                    multiplier = 1;
                    width = DefaultPictureBoxWidth;
                    height = DefaultPictureBoxHeight;
                    break;
                case A920PRESIG:
                    multiplier = 1;
                    width = A920PictureBoxWidth;
                    height = A920PictureBoxHeight;
                    break;
                case ARIES6PRESIG:
                    multiplier = 1;
                    width = AriesPictureBoxWidth;
                    height = Aries6PictureBoxHeight;
                    break;
                case ARIES8PRESIG:
                    multiplier = 1;
                    width = AriesPictureBoxWidth;
                    height = Aries8PictureBoxHeight;
                    break;
                default:
                    multiplier = _mt30XMultiplier;
                    width = DefaultPictureBoxWidth;
                    height = DefaultPictureBoxHeight;
                    break;
            }

            List<string> nums = new List<string>();
            var sigData = Encoding.UTF8.GetString(Convert.FromBase64String(signature.Substring(sigPrefix.Length)));
            // Splitting on '^' and then ',' flattens every group into one token list. For
            // "10,20,30,40^~" the tokens are 10, 20, 30, 40, ~.
            List<string> groups = sigData.Split('^').ToList();
            foreach (var group in groups)
            {
                nums.AddRange(group.Split(','));
            }
            Bitmap bitmap = new Bitmap(width, height);
            Graphics graphics = Graphics.FromImage(bitmap);
            // As in MagtekDraw, the 1.6 scale is applied on top of the x factor: an MT30 x of 10
            // is drawn at 32 pixels.
            graphics.ScaleTransform(PCL_SHOW_SCALE, PCL_SHOW_SCALE);
            graphics.Clear(Color.White);
            // Set up the pen and brush
            using (var pen = new Pen(Color.Black, 1.5f))
            {
                // Plot the signature data
                Point prePoint = new Point((int)Math.Round(int.Parse(nums[0]) * multiplier, MidpointRounding.AwayFromZero),
                    int.Parse(nums[1]));
                var index = 2;
                while (index < nums.Count)
                {
                    // When the previous point has a 65535 coordinate, the pair at the current
                    // index is skipped without ever becoming a point.
                    if (prePoint.X == 65535 || prePoint.Y == 65535)
                    {
                        index += 2;
                    }

                    if (index >= nums.Count) break;
                    // A "~" in either slot, or a lone trailing token, skips the pair without
                    // changing the previous point.
                    if ((nums[index] == "~") || index + 1 >= nums.Count || nums[index + 1] == "~")
                    {
                        index += 2;
                        continue;
                    }

                    Point currentPoint = new Point((int)Math.Round(int.Parse(nums[index]) * multiplier, MidpointRounding.AwayFromZero),
                        int.Parse(nums[index + 1]));
                    // Segments that touch any 0 or 65535 coordinate are not drawn, but the point
                    // still becomes the previous point. With the MT30 factor, tokens 10,20,30,40
                    // draw one line from (20,20) to (60,40), and a following ~ ends the loop.
                    if (!(currentPoint.Y == 0 || currentPoint.X == 0 || currentPoint.Y == 65535 || currentPoint.X == 65535
                          || prePoint.Y == 0 || prePoint.X == 0 || prePoint.Y == 65535 || prePoint.X == 65535))
                    {
                        graphics.DrawLine(pen, prePoint, currentPoint);
                    }

                    prePoint = currentPoint;
                    index += 2;
                }
            }
            graphics.Dispose();

            return bitmap;
        }

        /// <summary>
        /// Reads Clover's binary layout in BinaryReader's little-endian order: three Int32 header
        /// values, the third being the line count, then for each line an Int32 point count followed
        /// by that many X,Y Int32 pairs.
        /// </summary>
        private static Bitmap CloverDraw(string signature)
        {
            const double multiplier = 0.25; //multipler is due to the resolution of the screen provided by clover.
            string signatureBase64 = signature.Substring(CLOVERPRESIG.Length);
            byte[] bytes = Convert.FromBase64String(signatureBase64);
            List<List<Point>> lines;

            //Convert byte array to a list of lines
            using (MemoryStream memory = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                int min = reader.ReadInt32();
                int max = reader.ReadInt32();
                int nLines = reader.ReadInt32();

                lines = new List<List<Point>>();

                for (int i = 0; i < nLines; ++i)
                {
                    var points = new List<Point>();
                    int currentLineLength = reader.ReadInt32();

                    for (int j = 0; j < currentLineLength; ++j)
                    {
                        points.Add(new Point(reader.ReadInt32(), reader.ReadInt32()));
                    }
                    lines.Add(points);
                }
            }

            //create the image from the bytes
            var bitmap = new Bitmap(GetPictureBoxWidth(SelectedPINPad.Clover), DefaultPictureBoxHeight);
            var graphics = Graphics.FromImage(bitmap);

            // Coordinates are multiplied by 0.25 and truncated, then scaled by 1.6, a net factor
            // of 0.4: a point at (500, 200) is drawn near (200, 80) on the 286 × 207 canvas.
            graphics.ScaleTransform(PCL_SHOW_SCALE, PCL_SHOW_SCALE);
            graphics.Clear(Color.White);
            using (var pen = new Pen(Color.Black, 1.5f))
            {
                foreach (var line in lines)
                {
                    //Determine the length of the line
                    if (line.Count == 1)
                    {
                        // A one-point line is drawn as a 2 × 2 ellipse so it still shows as a dot;
                        // lines with no points draw nothing.
                        Point element = line[0];
                        Rectangle rectangle = new Rectangle(new Point((int)(element.X * multiplier), (int)(element.Y * multiplier)), new Size(2, 2));
                        graphics.DrawEllipse(pen, rectangle);
                    }
                    else if (line.Count > 1)
                    {
                        // Longer lines join each point to the next; separate lines are never
                        // joined to each other.
                        for (int i = 1; i < line.Count; ++i)
                        {
                            Point point1 = line[i - 1];
                            Point point2 = line[i];

                            Point p1 = new Point((int)(point1.X * multiplier), (int)(point1.Y * multiplier));
                            Point p2 = new Point((int)(point2.X * multiplier), (int)(point2.Y * multiplier));
                            graphics.DrawLine(pen, p1, p2);
                        }
                    }
                }
            }
            graphics.Dispose();

            return bitmap;
        }
        #region SaveSignatureAsPCL
        /**SaveSignatureAsPCL*********************************************************************
		 * 
		 * Purpose		: This function saves the signature into an PCL file.
		 *  
		 * Parameters	: String containing the file path to where we will store the file.
		 * 
		 * Returns		: true if successful in saving file, false if there was a problem.
		 * 
		 ********************************************************************************************/
        public static bool SaveSignatureAsPCL(string signature, string fileName)
        {
            // Unlike the BMP and JPEG savers, this sends no log entry first and passes no pad, so
            // GetBitmap detects the pad itself.
            if (string.IsNullOrWhiteSpace(signature))
                return false;
            try
            {
                // Any exception while drawing or writing, including one raised when GetBitmap
                // returns null, is logged and returned as false.
                using (Bitmap bitmap = GetBitmap(signature))
                {
                    WritePclFile(bitmap, fileName);
                }

            }
            catch (Exception x)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = String.Format("Exception in Utilities.SaveSignatureAsPCL : {0}", x.Message)
                });
                return false; //error occurred return false (not created)
            }

            return true; //if here, then we are good!
        }//end saveSignatureAsPCL
        #endregion

        #region GetLine
        /**getLine*********************************************************************************
		* 
		* Purpose		: Function to grab a single line from the bitmap specified.
		*  
		* Parameters	: Bitmap - to get the data from
		* 
		* Returns		: byte[] (bits of data represent pixels on/off)
		* 
		 ********************************************************************************************/
        private static byte[] getLine(Bitmap bitmap, int row)
        {
            // Rounds the width up to whole bytes: 286 pixels leave remainder 6, giving 288 bits
            // and 36 bytes, with the last byte holding six pixels in its high bits.
            int width1 = bitmap.Width;
            int remainder = bitmap.Width % 8;
            if (remainder > 0)
                width1 += 8 - remainder;
            int totalBytes = width1 / 8;

            byte[] values = new byte[totalBytes];
            byte cpByte = 0;
            int placeValue = 1;

            int byteNumber = 0;

            for (int i = 0; i < bitmap.Width; i++)
            {
                // Each byte starts at its leftmost pixel with place value 128, halving for each
                // pixel, so pixels are packed most-significant bit first.
                if (i % 8 == 0)
                {
                    cpByte = 0;
                    placeValue = 128;
                }
                else
                    placeValue /= 2;
                // Only pixels with a red component of 0 set a bit, so black strokes print and the
                // white background stays blank.
                if (bitmap.GetPixel(i, row).R == 0)
                    cpByte += (byte)placeValue;
                // A byte is stored after its eighth pixel or at the row's last pixel, so a partial
                // final byte is still written.
                if (i % 8 == 7 || i == bitmap.Width - 1)
                    values[byteNumber++] = cpByte;
            }//end for i
            return values;
        }//end getLine
        #endregion
        /**WriteString************************************************************************
		 * 
		 * Purpose		: Function to write a character string to the PCL file,
		 *                stream is left open.
		 *                
		 * Parameters	: BinaryWriter - the stream to write to
		 *                string - the character string to write
		 * 
		 * Returns		: void - no return value
		 * 
		 ***************************************************************************************/
        private static void WriteString(BinaryWriter bw, string pclCommand)
        {
            //write the character string one character at a time
            for (int i = 0; i < pclCommand.Length; i++)
            {
                // BinaryWriter.Write(char) encodes with the writer's encoding, UTF-8 by default,
                // so the ASCII escape codes here become one byte each.
                char character = pclCommand[i];
                bw.Write(character);
            }
        }//WriteString

        #region SaveSignatureAsJPG
        /**SaveSignatureAsJPG**********************************************************************
		* 
		* Purpose		: This function saves the signature into an Jpeg file. If OPOS_SCALEING 
		*                is disabled, the jpeg image will be saved with a lower resolution.
        *                
		*                The new Bitmap is created to resize the image to a smaller size. This prevents
		*                the image from being stretched.
		*                
		* Parameters	: String containing the file path to where we will store the file.
		* 
		* Returns		: true if successful in saving file, false if there was a problem.
		* 
		 ********************************************************************************************/
        public static bool SaveSignatureAsJPG(string signature, string fileName)
        {
            MessageBus.Send(new LogMessage
            {
                Text = String.Format("Saving signature as JPG to file: {0}", fileName)
            });

            if (string.IsNullOrWhiteSpace(signature))
                return false;
            // As in SaveSignatureAsBmp, detection strips any prefix once, and the pad is passed on
            // so GetBitmap does not detect again.
            SelectedPINPad selectedPINPad = DetermineSelectedPinpad(ref signature);
            try
            {
                fileName = StaticMethods.SanitizePath(fileName);
                string filepath = FilePathHelper.GetPathFromOriginalWorkingDirectory(fileName);
                DirectoryInfo dir = Directory.GetParent(filepath);
                if (!Directory.Exists(dir.FullName)) Directory.CreateDirectory(dir.FullName);

                using (Bitmap signatureBitmap = GetBitmap(signature, selectedPINPad))
                {
                    if (m_SignatureReduction < 0 || m_SignatureReduction > 100)
                    {
                        m_SignatureReduction = 60;
                    }
                    // Same sizing as the BMP path: 205 × 83 at the default 60%, or 114 × 83 for
                    // Clover.
                    var width = Convert.ToInt16((GetPictureBoxWidth(selectedPINPad)) * (1 - (m_SignatureReduction / 100d)));
                    var height = Convert.ToInt16(DefaultPictureBoxHeight * (1 - (m_SignatureReduction / 100d)));

                    Size reducedSize = new Size(width, height);

                    //resize to slightly smaller bitmap
                    using (Bitmap resizedBitmap = new Bitmap(signatureBitmap, reducedSize))
                    {
                        // Saved with GDI+'s default JPEG encoder settings, because no encoder
                        // parameters are given.
                        resizedBitmap.Save(filepath, ImageFormat.Jpeg);
                    }
                }
            }
            catch (Exception x)
            {
                MessageBus.Send(new LogMessage
                {
                    Text = String.Format("Exception in Utilities.SaveSignatureAsJPG : {0}", x.Message)
                });
 
                return false; //error occurred return false (not created)
            }

            return true; //if here, then we are good!
        }//end saveSignatureAsJPEG
        #endregion

        /// <summary>
        /// Only Clover has its own width (286); every other pad, including the PAX A920 and Aries,
        /// gets 512 here.
        /// </summary>
        private static int GetPictureBoxWidth(SelectedPINPad device)
        {
            switch (device)
            {
                case SelectedPINPad.Clover: return 286;
                default: return DefaultPictureBoxWidth;
            }
        }
    }
}
