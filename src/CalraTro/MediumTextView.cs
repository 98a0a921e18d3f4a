/*
 * A TextView that loads fonts/medium.ttf from the app assets outside the layout editor, and offers
 * only the constructor with attributes.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Widget;

using Java.Interop;

namespace CalraTro
{
	public class MediumTextView : TextView
	{
		public MediumTextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			if (!IsInEditMode)
			{
				Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/medium.ttf");
			}
		}
	}
}
