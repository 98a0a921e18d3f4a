// Stand-in of Android.Views: views keep their state, and the layout inflater builds view trees
// from the app's layout XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using StandIn;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Gone = 8
    }

    public enum SoftInput
    {
        AdjustPan = 32
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128
    }

    public enum Keycode
    {
        Enter = 66
    }

    public enum KeyEventActions
    {
        Down = 0
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class Window : Java.Lang.Object
    {
        /// <summary>
        /// The body is empty, so the flags are ignored; Android's AddFlags sets them on the window,
        /// for example to keep the screen on.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags)
        {
        }
    }

    public interface IMenu
    {
    }

    internal class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<string> Titles = new List<string>();
    }

    public class MenuInflater : Java.Lang.Object
    {
        internal MenuInflater()
        {
        }

        /// <summary>
        /// Only each item's title is read, resolved and added to the menu's title list; Android's
        /// MenuInflater builds full menu items with ids, icons and the other attributes.
        /// </summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (XElement item in Host.Table.Load(menuRes).Descendants("item"))
            {
                ((Menu)menu).Titles.Add(Host.Table.Reference((string)item.Attribute(android + "title")));
            }
        }
    }

    public class View : Java.Lang.Object
    {
        private static readonly IBinder s_windowToken = new Android.OS.Binder();
        private ViewStates m_visibility = ViewStates.Visible;
        private IOnClickListener m_clickListener;

        public View(Context context)
        {
            Context = context;
        }

        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyle) : this(context)
        {
        }

        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public static class MeasureSpec
        {
            public static int GetSize(int measureSpec)
            {
                return measureSpec & 0x3FFFFFFF;
            }
        }

        public Context Context { get; }

        public Resources Resources { get { return Context.Resources; } }

        public virtual int Id { get; set; } = -1;

        public ViewGroup Parent { get; internal set; }

        public virtual ViewStates Visibility
        {
            get { return m_visibility; }
            set { m_visibility = value; }
        }

        public bool Enabled { get; set; } = true;

        public bool Activated { get; set; }

        public bool Clickable { get; set; }

        public Drawable Background { get; set; }

        public Java.Lang.Object Tag { get; set; }

        public bool IsInEditMode { get { return false; } }

        public IBinder WindowToken { get { return s_windowToken; } }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Both paddings are fixed at 0 here; Android returns the padding set on the view.
        /// </summary>
        public int PaddingTop { get { return 0; } }

        public int PaddingBottom { get { return 0; } }

        /// <summary>True when a handler or listener waits for this view's clicks.</summary>
        public bool HasClickHandler { get { return Click != null || m_clickListener != null; } }

        public event EventHandler Click;

        public void SetOnClickListener(IOnClickListener listener)
        {
            m_clickListener = listener;
        }

        public virtual bool PerformClick()
        {
            bool handled = HasClickHandler;
            Click?.Invoke(this, EventArgs.Empty);
            m_clickListener?.OnClick(this);
            return handled;
        }

        public virtual bool RequestFocus()
        {
            // Focus always moves and true is returned; Android refuses, and returns false, for a
            // view that cannot take focus.
            Host.Focus = this;
            return true;
        }

        public void ClearFocus()
        {
            if (Host.Focus == this)
            {
                Host.Focus = null;
            }
        }

        public void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        public virtual View FindViewById(int id)
        {
            return Id == id ? this : null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return FindViewById(id) as T;
        }

        /// <summary>Places the view; a new size calls OnSizeChanged.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            int oldWidth = Width, oldHeight = Height;
            Width = r - l;
            Height = b - t;
            if (Width != oldWidth || Height != oldHeight)
            {
                OnSizeChanged(Width, Height, oldWidth, oldHeight);
            }
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
        }

        /// <summary>
        /// The measured size is discarded; Android stores it for the view's later layout.
        /// </summary>
        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
        }

        public void Draw(Canvas canvas)
        {
            OnDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        /// <summary>
        /// Nothing is redrawn or scheduled here; Android schedules OnDraw for a visible view.
        /// </summary>
        public virtual void Invalidate()
        {
        }

        public virtual void OnRestoreInstanceState(IParcelable state)
        {
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> m_children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int ChildCount { get { return m_children.Count; } }

        public View GetChildAt(int index)
        {
            return index >= 0 && index < m_children.Count ? m_children[index] : null;
        }

        public virtual void AddView(View child)
        {
            // A child that already has a parent is simply re-parented, unlike Android, which
            // throws until the child is removed from its old parent.
            child.Parent = this;
            m_children.Add(child);
        }

        public void RemoveView(View child)
        {
            if (m_children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (View child in m_children)
            {
                child.Parent = null;
            }
            m_children.Clear();
        }

        public override View FindViewById(int id)
        {
            View found = base.FindViewById(id);
            for (int i = 0; found == null && i < m_children.Count; i++)
            {
                found = m_children[i].FindViewById(id);
            }
            return found;
        }
    }

    /// <summary>The attributes of one layout element.</summary>
    internal class AttributeSet : IAttributeSet
    {
        private readonly XElement m_element;

        public AttributeSet(XElement element)
        {
            m_element = element;
        }

        public string GetAttributeValue(string namespaceUri, string name)
        {
            return (string)m_element.Attribute(XName.Get(name, namespaceUri ?? ""));
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private const string AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly Context m_context;

        internal LayoutInflater(Context context)
        {
            m_context = context;
        }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            View view = Create(Host.Table.Load(resource));
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        private static Type Find(string name)
        {
            lock (s_types)
            {
                Type type;
                if (!s_types.TryGetValue(name, out type))
                {
                    string[] candidates = name.Contains('.') ? new[] { name } : new[] { "Android.Widget." + name, "Android.Views." + name };
                    type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                        .FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && candidates.Any(c => string.Equals(c, t.FullName, StringComparison.OrdinalIgnoreCase)));
                    if (type == null)
                    {
                        throw new InvalidOperationException("Binary XML file: Error inflating class " + name);
                    }
                    s_types[name] = type;
                }
                return type;
            }
        }

        private View Create(XElement element)
        {
            Type type = Find(element.Name.LocalName);
            var attrs = new AttributeSet(element);
            ConstructorInfo withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            View view = (View)(withAttrs != null ? withAttrs.Invoke(new object[] { m_context, attrs }) : Activator.CreateInstance(type, m_context));

            string id = attrs.GetAttributeValue(AndroidNs, "id");
            if (id != null)
            {
                view.Id = Host.ResourceId("id/" + id.Substring(id.IndexOf('/') + 1));
            }
            string text = attrs.GetAttributeValue(AndroidNs, "text");
            if (text != null && view is Android.Widget.TextView textView)
            {
                textView.Text = Host.Table.Reference(text);
            }
            string visibility = attrs.GetAttributeValue(AndroidNs, "visibility");
            if (visibility != null)
            {
                view.Visibility = (ViewStates)Enum.Parse(typeof(ViewStates), visibility, true);
            }
            int width = Pixels(attrs.GetAttributeValue(AndroidNs, "layout_width"));
            int height = Pixels(attrs.GetAttributeValue(AndroidNs, "layout_height"));
            if (width > 0 && height > 0)
            {
                view.Layout(0, 0, width, height);
            }
            foreach (XElement child in element.Elements())
            {
                ((ViewGroup)view).AddView(Create(child));
            }
            return view;
        }

        /// <summary>A size in dp as pixels; 0 for match_parent and wrap_content.</summary>
        private int Pixels(string size)
        {
            if (size == null || !size.EndsWith("dp"))
            {
                return 0;
            }
            return (int)(float.Parse(size.Substring(0, size.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * Host.DisplayMetrics.Density);
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Done = 6
    }

    public enum HideSoftInputFlags
    {
    }

    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// The token and flags are ignored and the one keyboard flag is cleared; Android hides the
        /// keyboard only when the token belongs to the window that has it.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            bool shown = Host.KeyboardShown;
            Host.KeyboardShown = false;
            return shown;
        }
    }
}
