// Stand-in of Android.Graphics: a Canvas records each draw call as a line of text, and paints,
// colours, rectangles and typefaces hold their values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Android.Content.Res;

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int m_argb;

        public Color(int argb)
        {
            m_argb = argb;
        }

        public override string ToString()
        {
            return "#" + (m_argb & 0xFFFFFF).ToString("X6");
        }
    }

    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1
    }

    public class Paint : Java.Lang.Object
    {
        /// <summary>
        /// The flags are ignored in this stub, unlike Android, where AntiAlias makes the paint
        /// smooth its edges.
        /// </summary>
        public Paint(PaintFlags flags)
        {
        }

        public Color Color { get; set; }
        public float StrokeWidth { get; set; }
        public float TextSize { get; set; }
        public Style PaintStyle { get; private set; }

        public void SetStyle(Style style)
        {
            PaintStyle = style;
        }

        public sealed class Style : Java.Lang.Object
        {
            public static readonly Style Fill = new Style("fill");
            public static readonly Style FillAndStroke = new Style("fill+stroke");
            private readonly string m_name;

            private Style(string name)
            {
                m_name = name;
            }

            public override string ToString()
            {
                return m_name;
            }
        }

        public override string ToString()
        {
            return Color + " " + PaintStyle + " " + StrokeWidth.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
    }

    /// <summary>Records what is drawn, one line a call.</summary>
    public class Canvas : Java.Lang.Object
    {
        public List<string> Calls { get; } = new List<string>();

        private static string F(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            Calls.Add("line " + F(startX) + "," + F(startY) + " " + F(stopX) + "," + F(stopY) + " " + paint);
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            Calls.Add("circle " + F(cx) + "," + F(cy) + " r" + F(radius) + " " + paint);
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            Calls.Add("text \"" + text + "\" " + F(x) + "," + F(y) + " " + paint);
        }

        /// <summary>
        /// The recorded line leaves out useCenter, unlike Android, which then draws a wedge through
        /// the oval's centre instead of a bare arc.
        /// </summary>
        public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
        {
            Calls.Add("arc " + F(oval.Left) + "," + F(oval.Top) + " " + F(oval.Right) + "," + F(oval.Bottom) + " " + F(startAngle) + "+" + F(sweepAngle) + " " + paint);
        }
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface()
        {
        }

        /// <summary>Throws for a missing asset, as Android does.</summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            string file = mgr.PathOf(path);
            if (!File.Exists(file))
            {
                throw new Java.Lang.RuntimeException("Font asset not found " + path);
            }
            return new Typeface();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Drawable(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) : base(color.ToString())
        {
        }
    }
}
