using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace CipDevice.Interface
{
    /// <summary>
    /// The signature of an Ingenico RBA pad in its 3-byte ASCII form: each point is three characters from
    /// 0x20 to 0x5F (six bits each), x = c0 &lt;&lt; 3 | c2 &gt;&gt; 3 and y = c1 &lt;&lt; 3 | c2 &amp; 7; '~' lifts the pen.
    /// </summary>
    public static class IngenicoSignature
    {
        private const int Width = 512;
        private const int Height = 207;
        private const byte PenUp = (byte)'~';

        private static List<List<Point>> _strokes = new List<List<Point>>();

        public static void Load(byte[] data, int length)
        {
            var strokes = new List<List<Point>>();
            var stroke = new List<Point>();
            int i = 0;
            while (i < length)
            {
                if (data[i] == PenUp)
                {
                    if (stroke.Count > 0) strokes.Add(stroke);
                    stroke = new List<Point>();
                    i++;
                    continue;
                }
                if (i + 2 >= length) break;
                int c0 = data[i] - 0x20, c1 = data[i + 1] - 0x20, c2 = data[i + 2] - 0x20;
                stroke.Add(new Point((c0 << 3) | (c2 >> 3), (c1 << 3) | (c2 & 7)));
                i += 3;
            }
            if (stroke.Count > 0) strokes.Add(stroke);
            _strokes = strokes;
        }

        /// <summary>
        /// The loaded signature, scaled into a 512 x 207 picture.
        /// </summary>
        public static Bitmap Draw()
        {
            var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            var points = _strokes.SelectMany(s => s).ToList();
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 2))
            {
                graphics.Clear(Color.White);
                if (points.Count == 0) return bitmap;
                float scale = Math.Min((Width - 1f) / Math.Max(1, points.Max(p => p.X)), (Height - 1f) / Math.Max(1, points.Max(p => p.Y)));
                foreach (var stroke in _strokes)
                {
                    PointF[] scaled = stroke.Select(p => new PointF(p.X * scale, p.Y * scale)).ToArray();
                    if (scaled.Length == 1) graphics.DrawRectangle(pen, scaled[0].X, scaled[0].Y, 1, 1);
                    else graphics.DrawLines(pen, scaled);
                }
            }
            return bitmap;
        }
    }
}
