/*
 * A ToggleButton that applies fonts/medium.ttf from the app assets whenever it is not in the
 * layout editor's edit mode. The context-only constructor chains to the attribute constructor with
 * null.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace CalraTro
{
	public class MediumTextToggleButton : ToggleButton
	{
		#region Methods
		
		public MediumTextToggleButton(Context context) : this(context, null)
		{
		}

		public MediumTextToggleButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			if (!IsInEditMode)
			{
				Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/medium.ttf");
			}
		}

		public MediumTextToggleButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			if (!IsInEditMode)
			{
				Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/medium.ttf");
			}
		}

		#endregion Methods
	}
}
