/*
 * Text view that uses the light asset font, except in layout preview (edit mode), where the
 * default font is kept.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Android.Util;

namespace CalraTro
{
    public class LightTextView : TextView
    {
        public LightTextView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            if (!IsInEditMode)
            {
                Typeface face = Typeface.CreateFromAsset(context.Assets, "fonts/light.ttf");
                Typeface = face;
            }
        }
    }

}
