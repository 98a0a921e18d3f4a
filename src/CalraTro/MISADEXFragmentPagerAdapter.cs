/*
 * Supplies the five main pages and their tab views to a view pager, with each position mapping to
 * a fragment, a title and an icon. In landscape two pages fit side by side, and in portrait one
 * page fills the width. PAGE_COUNT must match the lengths of tabTitles and imageResId, since both
 * are indexed by position.
 */
using System;
using Android.Support.V4.App;
using Android.Content;
using Android.Content.Res;

namespace CalraTro
{
    public class MISADEXFragmentPagerAdapter : FragmentPagerAdapter
    {
        private Context context;
        private int PAGE_COUNT = 5;
        private string[] tabTitles = new string[] { "Main", "Series", "Graph", "Connection", "Status"};
        private int[] imageResId = new int[] { Resource.Drawable.ic_bolt_grey_24dp, Resource.Drawable.ic_flash_grey_24dp, Resource.Drawable.ic_trending_up_grey_24dp, Resource.Drawable.ic_signal_cellular_connected_no_internet_0_bar_grey_24dp, Resource.Drawable.ic_info_grey_24dp };

        public MISADEXFragmentPagerAdapter(FragmentManager fm, Context context) : base(fm)
        {
            this.context = context;
        }

        /// <summary>
        /// Landscape returns half the width minus 6 px as a fraction: on a 1200 px wide screen that
        /// is 0.5 - 6/1200 = 0.495.
        /// </summary>
        public override float GetPageWidth(int position)
        {
            if (context.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                var padding = 6f;
                float paddingFraction = padding / context.Resources.DisplayMetrics.WidthPixels;
                return 0.5f - paddingFraction;
            }else{
                return 1.0f;
            }
        }

        public Android.Views.View GetTabView(int position, Android.Views.ViewGroup parent)
        {
            // Each tab shows only the icon for its position; the titles are supplied separately by
            // GetPageTitleFormatted.
            Android.Views.View v = Android.Views.LayoutInflater.From(context).Inflate(Resource.Layout.later_tab, parent, false);
            Android.Widget.ImageView imageView = (Android.Widget.ImageView)v.FindViewById(Resource.Id.iamgeView);
            imageView.SetImageResource(imageResId[position]);

            // The first tab hides its bottom line view; every other tab keeps it.
            if(position == 0)
                v.FindViewById<Android.Views.View>(Resource.Id.bottomLineView).Visibility = Android.Views.ViewStates.Gone;
            return v;
        }

        public override int Count
        {
            get
            {
                return PAGE_COUNT;
            }
        }

        /// <summary>
        /// Positions 0-3 are matched explicitly and any other position yields the status page.
        /// FragmentPagerAdapter calls this when it needs a page's fragment.
        /// </summary>
        public override Fragment GetItem(int position)
        {
            if (position == 0)
            {
                return MainFragment.NewInstance();
            }
            else if (position == 1)
            {
                return SeriesFragment.newInstance();
            }
            else if (position == 2)
            {
                return GraphFragment.NewInstance();
            }
            else if (position == 3)
            {
                return ConnectionFragment.NewInstance();
            }
            else
            {
                return StatusFragment.NewInstance();
            }
        }

        /// <summary>
        /// Wraps the plain title in a Java string, since the pager expects a character sequence.
        /// </summary>
        public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            return new Java.Lang.String(tabTitles[position]);
        }
    }
}
