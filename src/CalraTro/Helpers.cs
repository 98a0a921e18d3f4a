/*
 * Static UI helpers for closing the soft keyboard and recognising tablet-sized screens.
 */
using Android.Content;
using Android.Content.Res;
using Android.Views;

namespace CalraTro
{
    class Helpers
    {
        public static void hideKeyboard(View focusView)
        {
            // A null view is ignored; otherwise the keyboard for its window is hidden and the
            // view's focus is cleared.
            if (focusView != null)
            {
                var inputMethodManager = (Android.Views.InputMethods.InputMethodManager)focusView.Context.GetSystemService(Context.InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(focusView.WindowToken, 0);
                focusView.ClearFocus();
            }
        }

        public static bool isTablet(Context context)
        {
            // The test is strictly greater than 600 dp, so a smallest width of exactly 600 dp does
            // not count as a tablet.
            return (context.Resources.Configuration.SmallestScreenWidthDp > 600);
        }
    }
}
