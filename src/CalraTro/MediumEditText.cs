/*
 * An EditText that loads fonts/medium.ttf from the app assets in every constructor except in the
 * layout editor's edit mode. The single-argument constructor passes null attributes to the
 * two-argument one.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace CalraTro
{
	public class MediumEditText : EditText
	{
		#region Methods
		
		public MediumEditText(Context context) : this(context, null)
		{
		}

		public MediumEditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			if (!IsInEditMode)
			{
				Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/medium.ttf");
			}
		}

		public MediumEditText(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			if (!IsInEditMode)
			{
				Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/medium.ttf");
			}
		}

		#endregion Methods
	}
}
