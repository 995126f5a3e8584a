// Stand-in of the Android host (Mono.Android), not Android: Android.Graphics, drawn on a recording canvas.
using System;
using System.Collections.Generic;

namespace Android.Graphics
{
    [Flags]
    public enum PaintFlags { AntiAlias = 1, SubpixelText = 0x80 }

    public struct Color
    {
        public byte A, R, G, B;
        public Color(int r, int g, int b, int a = 255) { A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b; }
        public static Color Argb(int a, int r, int g, int b) => new Color(r, g, b, a);
        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Gray => new Color(136, 136, 136);
        public static Color DarkGray => new Color(68, 68, 68);
        public static Color SlateGray => new Color(112, 128, 144);
        public static Color Red => new Color(255, 0, 0);
        public static Color Green => new Color(0, 255, 0);
        public static Color Blue => new Color(0, 0, 255);
        public static Color Orange => new Color(255, 165, 0);
        public static Color Transparent => new Color(0, 0, 0, 0);
    }

    public class Typeface : Java.Lang.Object
    {
        public static Typeface Default { get; } = new Typeface();
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }
        public float StrokeWidth { get; set; }
        public float TextSize { get; set; } = 12;
        public PaintFlags Flags { get; set; }
        /// <summary>
        /// The typeface is ignored in this stub, unlike Android, where SetTypeface puts it on the
        /// paint and returns it.
        /// </summary>
        public void SetTypeface(Typeface typeface) { }
        /// <summary>Width of a text at this size (an average glyph is about half the size wide).</summary>
        public float MeasureText(string text) => (text ?? "").Length * TextSize * 0.55f;
    }

    public class PointF : Java.Lang.Object
    {
        public float X;
        public float Y;
        public PointF() { }
        public PointF(float x, float y) { X = x; Y = y; }
    }

    public class RectF : Java.Lang.Object
    {
        public float Left, Top, Right, Bottom;
        public RectF() { }
        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public void Set(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public class Bitmap : Java.Lang.Object
    {
        public int Width { get; }
        public int Height { get; }
        internal Bitmap(int width, int height) { Width = width; Height = height; }
        /// <summary>
        /// The new bitmap is empty, at the asked size: src and filter are ignored, unlike Android,
        /// which scales src's pixels into it.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight);
    }

    /// <summary>Records what is drawn: the texts, and counts of lines and points.</summary>
    public class Canvas : Java.Lang.Object
    {
        internal readonly List<string> Texts = new List<string>();
        internal int Lines, Points;

        public void DrawText(string text, float x, float y, Paint paint) => Texts.Add(text);
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) => Lines++;
        public void DrawLines(float[] pts, Paint paint) => Lines += pts.Length / 4;
        public void DrawPoints(float[] pts, Paint paint) => Points += pts.Length / 2;
        public void DrawCircle(float cx, float cy, float radius, Paint paint) => Points++;
        /// <summary>
        /// Gives true whatever the rectangle, unlike Android, which gives false when the resulting
        /// clip is empty.
        /// </summary>
        public bool ClipRect(RectF rect) => true;
        /// <summary>
        /// Always gives 1 and Restore does nothing, unlike Android, where Save pushes the matrix
        /// and clip and gives the growing save count.
        /// </summary>
        public int Save() => 1;
        public void Restore() { }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object { }

    public class BitmapDrawable : Drawable
    {
        public Bitmap Bitmap { get; }
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
        internal BitmapDrawable(int width, int height) { Bitmap = new Bitmap(width, height); }
    }
}
