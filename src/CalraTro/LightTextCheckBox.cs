/*
 * Checkbox drawn in the light asset font that keeps its current text across state restore and, on
 * Jelly Bean MR1 and later, adds extra space between the box and its text.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;

namespace CalraTro
{
    public class LightTextCheckBox : CheckBox
    {
        public LightTextCheckBox(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {

            // Edit mode is the layout designer preview, where the asset font is not loaded.
            if (!IsInEditMode)
            {
                Typeface face = Typeface.CreateFromAsset(context.Assets, "fonts/light.ttf");
                this.Typeface = face;
            }
        }

        public override void OnRestoreInstanceState(IParcelable state)
        {
            // The text from before the restore is put back afterwards, so saved state cannot
            // replace it.
            string curText = this.Text;

            base.OnRestoreInstanceState(state);
            this.Text = curText;
        }

        /// <summary>
        /// Gets the padding, in pixels, that is applied to the left side of this view.
        /// </summary>
        /// <value>The compound padding left.</value>
        public override int CompoundPaddingLeft
        {
            get
            {
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.JellyBeanMr1)
                {
                    int left = base.CompoundPaddingLeft;

                    float density = Resources.DisplayMetrics.Density;

                    // Adds 6 dp converted to pixels and rounded: at density 2.0 that is
                    // (int)(12.5), which is 12 px.
                    left = left + (int)(6 * density + 0.5f);
                    return left;
                }
                else
                {
                    return base.CompoundPaddingLeft;
                }
            }
        }
    }
}
