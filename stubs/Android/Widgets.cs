// Stand-in of Android.Widget, the support library's ViewPager and the design library's
// TabLayout: widgets keep their state and fire their events as Android's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using StandIn;

namespace Android.Widget
{
    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public string Text { get; set; } = "";

        public Typeface Typeface { get; set; }

        /// <summary>
        /// Fixed at 0 here; Android adds the left padding and the width of any left drawable.
        /// </summary>
        public virtual int CompoundPaddingLeft { get { return 0; } }

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The keyboard's action key was pressed in this view.</summary>
        public virtual void OnEditorAction(ImeAction actionCode)
        {
            EditorAction?.Invoke(this, new EditorActionEventArgs(actionCode));
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(ImeAction actionId)
            {
                ActionId = actionId;
            }

            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public EditText(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>Focusing a text field shows the keyboard.</summary>
        public override bool RequestFocus()
        {
            Host.KeyboardShown = true;
            return base.RequestFocus();
        }

        public override bool PerformClick()
        {
            RequestFocus();
            return base.PerformClick();
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Button(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }
    }

    public class CompoundButton : Button
    {
        private bool m_checked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CompoundButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get { return m_checked; }
            set
            {
                if (m_checked != value)
                {
                    m_checked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        public void Toggle()
        {
            Checked = !Checked;
        }

        /// <summary>A click toggles the button, then tells the click handlers.</summary>
        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ToggleButton : CompoundButton
    {
        public ToggleButton(Context context) : base(context)
        {
        }

        public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ToggleButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>The resource id of the image shown, 0 for none.</summary>
        public int ImageResource { get; private set; }

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public interface IAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        /// <summary>The views showing this adapter's rows.</summary>
        internal event Action Changed;

        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged()
        {
            Changed?.Invoke();
        }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }
    }

    /// <summary>Keeps its own copy of the items it is given, as Android's Java list does.</summary>
    public class ArrayAdapter : BaseAdapter
    {
        private readonly List<Java.Lang.Object> m_items = new List<Java.Lang.Object>();

        public ArrayAdapter(Context context, int textViewResourceId, IList objects)
        {
            AddAll(objects);
        }

        public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId)
        {
            return new ArrayAdapter(context, textViewResId, context.Resources.GetStringArray(textArrayResId).Select(s => new Java.Lang.String(s)).ToList());
        }

        public override int Count { get { return m_items.Count; } }

        public override Java.Lang.Object GetItem(int position)
        {
            return m_items[position];
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // No row is built and null is returned; Android's ArrayAdapter inflates the given row
            // layout and sets its text from the item.
            return null;
        }

        public void Clear()
        {
            // No change is announced, so a ListView's rows stay as they were; Android's
            // ArrayAdapter calls NotifyDataSetChanged after Clear and AddAll by default.
            m_items.Clear();
        }

        public void AddAll(ICollection collection)
        {
            foreach (object item in collection)
            {
                m_items.Add(item as Java.Lang.Object ?? new Java.Lang.String(item?.ToString()));
            }
        }

        /// <summary>
        /// The resource is ignored; Android uses it to build the rows of the drop-down list.
        /// </summary>
        public void SetDropDownViewResource(int resource)
        {
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public interface IOnItemSelectedListener
        {
            void OnItemSelected(AdapterView parent, View view, int position, long id);
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }

    public class ListView : AdapterView
    {
        private IListAdapter m_adapter;

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public IListAdapter Adapter
        {
            get { return m_adapter; }
            set
            {
                if (m_adapter is BaseAdapter old)
                {
                    old.Changed -= Rebuild;
                }
                m_adapter = value;
                if (m_adapter is BaseAdapter adapter)
                {
                    adapter.Changed += Rebuild;
                }
                RemoveAllViews();
                Rebuild();
            }
        }

        /// <summary>Builds a row for each position, handing in the row already there.</summary>
        private void Rebuild()
        {
            // Every position gets a row at once, and the list is built again on every change;
            // Android's ListView builds only the rows that fit on screen.
            var rows = new List<View>();
            int count = m_adapter == null ? 0 : m_adapter.Count;
            for (int i = 0; i < count; i++)
            {
                rows.Add(m_adapter.GetView(i, GetChildAt(i), this));
            }
            RemoveAllViews();
            foreach (View row in rows)
            {
                AddView(row);
            }
        }

        public bool PerformItemClick(View view, int position, long id)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(position));
            return ItemClick != null;
        }
    }

    public class Spinner : AdapterView
    {
        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ISpinnerAdapter Adapter { get; set; }

        public IOnItemSelectedListener OnItemSelectedListener { get; set; }

        public int SelectedItemPosition { get; private set; }

        public Java.Lang.Object SelectedItem
        {
            get { return Adapter != null && SelectedItemPosition < Adapter.Count ? Adapter.GetItem(SelectedItemPosition) : null; }
        }

        public void SetSelection(int position)
        {
            if (position != SelectedItemPosition)
            {
                SelectedItemPosition = position;
                // The listener runs at once, with a null view and the position as the id; Android
                // calls it later, from layout, with the selected row's view and the adapter's item
                // id.
                OnItemSelectedListener?.OnItemSelected(this, null, position, position);
            }
        }
    }
}

namespace Android.Support.V4.View
{
    using Android.Views;

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            return null;
        }

        public virtual float GetPageWidth(int position)
        {
            return 1.0f;
        }

        public abstract Java.Lang.Object InstantiateItem(ViewGroup container, int position);

        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object item)
        {
        }
    }

    public class ViewPager : ViewGroup
    {
        private readonly List<IOnPageChangeListener> m_listeners = new List<IOnPageChangeListener>();
        private readonly List<Java.Lang.Object> m_items = new List<Java.Lang.Object>();
        private PagerAdapter m_adapter;
        private int m_current;

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public interface IOnPageChangeListener
        {
            void OnPageSelected(int position);
        }

        public int PageMargin { get; set; }

        /// <summary>
        /// The limit is stored but not used here; Android keeps only that many pages on each side
        /// of the current one.
        /// </summary>
        public int OffscreenPageLimit { get; set; }

        /// <summary>Setting it instantiates every page.</summary>
        public PagerAdapter Adapter
        {
            get { return m_adapter; }
            set
            {
                m_adapter = value;
                m_items.Clear();
                m_current = 0;
                for (int i = 0; m_adapter != null && i < m_adapter.Count; i++)
                {
                    m_items.Add(m_adapter.InstantiateItem(this, i));
                }
                if (m_items.Count > 0)
                {
                    m_adapter.SetPrimaryItem(this, 0, m_items[0]);
                }
            }
        }

        public int CurrentItem
        {
            get { return m_current; }
            set { SetCurrentItem(value, false); }
        }

        /// <summary>
        /// The smoothScroll flag is ignored and the page changes at once.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (m_adapter == null || item < 0 || item >= m_items.Count || item == m_current)
            {
                return;
            }
            m_current = item;
            m_adapter.SetPrimaryItem(this, item, m_items[item]);
            foreach (IOnPageChangeListener listener in m_listeners.ToList())
            {
                listener.OnPageSelected(item);
            }
        }

        public void AddOnPageChangeListener(IOnPageChangeListener listener)
        {
            m_listeners.Add(listener);
        }
    }
}

namespace Android.Support.Design.Widget
{
    using Android.Widget;

    public class TabLayout : FrameLayout
    {
        private readonly List<Tab> m_tabs = new List<Tab>();
        private readonly LinearLayout m_strip;
        private Tab m_selected;

        public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            m_strip = new LinearLayout(context);
            AddView(m_strip);
        }

        public event EventHandler<TabSelectedEventArgs> TabSelected;

        public event EventHandler<TabUnselectedEventArgs> TabUnselected;

        public int TabCount { get { return m_tabs.Count; } }

        public Tab GetTabAt(int index)
        {
            return index >= 0 && index < m_tabs.Count ? m_tabs[index] : null;
        }

        /// <summary>One tab a page, titled by the page title, selecting the pager's current page.</summary>
        public void SetupWithViewPager(ViewPager viewPager)
        {
            m_tabs.Clear();
            m_strip.RemoveAllViews();
            for (int i = 0; i < viewPager.Adapter.Count; i++)
            {
                var tab = new Tab(this, i, viewPager.Adapter.GetPageTitleFormatted(i)?.ToString());
                m_tabs.Add(tab);
                m_strip.AddView(tab.TabView);
            }
            m_selected = GetTabAt(viewPager.CurrentItem);
            // Each call adds one more handler and none for the pager's own page changes; Android
            // drops its old listeners and also makes the tabs follow the pager.
            TabSelected += (sender, e) => viewPager.SetCurrentItem(e.Tab.Position, true);
        }

        internal void SelectTab(Tab tab)
        {
            if (tab == m_selected)
            {
                return;
            }
            Tab old = m_selected;
            m_selected = tab;
            if (old != null)
            {
                // The event args carry no tab here; Android passes the tab that lost the
                // selection.
                TabUnselected?.Invoke(this, new TabUnselectedEventArgs());
            }
            TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
        }

        public class Tab : Java.Lang.Object
        {
            private readonly TabLayout m_parent;

            internal Tab(TabLayout parent, int position, string text)
            {
                m_parent = parent;
                Position = position;
                Text = text;
                TabView = new LinearLayout(parent.Context);
            }

            internal LinearLayout TabView { get; }

            public int Position { get; }

            public string Text { get; }

            public View CustomView { get; private set; }

            public bool IsSelected { get { return m_parent.m_selected == this; } }

            public Tab SetCustomView(View view)
            {
                TabView.RemoveAllViews();
                CustomView = view;
                TabView.AddView(view);
                return this;
            }

            public void Select()
            {
                m_parent.SelectTab(this);
            }
        }

        public class TabSelectedEventArgs : EventArgs
        {
            public TabSelectedEventArgs(Tab tab)
            {
                Tab = tab;
            }

            public Tab Tab { get; }
        }

        public class TabUnselectedEventArgs : EventArgs
        {
        }

        public class TabLayoutOnPageChangeListener : Java.Lang.Object, ViewPager.IOnPageChangeListener
        {
            private readonly TabLayout m_tabLayout;

            public TabLayoutOnPageChangeListener(TabLayout tabLayout)
            {
                m_tabLayout = tabLayout;
            }

            public void OnPageSelected(int position)
            {
                m_tabLayout.GetTabAt(position)?.Select();
            }
        }
    }
}
