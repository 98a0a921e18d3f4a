// Stand-in of Android.App and the support library's activities and fragments: the lifecycle
// runs as DESIGN.md says, fragment transactions run at once, and a recreated activity keeps
// the fragments that retain their instance.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Activity : ContextWrapper
    {
        private View m_content;
        private List<Fragment> m_retained;

        /// <summary>0 not created, 1 created, 2 started, 3 resumed, -1 destroyed.</summary>
        internal int State { get; private set; }

        internal List<Fragment> TakeRetained()
        {
            List<Fragment> retained = m_retained ?? new List<Fragment>();
            m_retained = null;
            return retained;
        }

        public Window Window { get; } = new Window();

        public ScreenOrientation RequestedOrientation { get; set; }

        public LayoutInflater LayoutInflater { get { return new LayoutInflater(this); } }

        public MenuInflater MenuInflater { get { return new MenuInflater(); } }

        public View CurrentFocus
        {
            get { return Host.Focus != null && Host.Focus.Context == this ? Host.Focus : null; }
        }

        public void SetContentView(int layoutResID)
        {
            m_content = LayoutInflater.Inflate(layoutResID, null, false);
        }

        public View FindViewById(int id)
        {
            return m_content?.FindViewById(id);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Host.AddPrompt(new Prompt { Permissions = permissions, RequestCode = requestCode });
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Host.AddPrompt(new Prompt { Intent = intent, RequestCode = requestCode });
        }

        /// <summary>Moves the fragments to the activity's state; the support activity overrides it.</summary>
        internal virtual void DispatchState(int state, bool finishing)
        {
        }

        internal void Launch(Bundle savedInstanceState, List<Fragment> retained)
        {
            m_retained = retained;
            State = 1;
            OnCreate(savedInstanceState);
            DispatchState(1, false);
            State = 2;
            OnStart();
            DispatchState(2, false);
            State = 3;
            OnResume();
            // Called once per launch here; in the stub nothing else ever rebuilds the menu.
            OnCreateOptionsMenu(new Menu());
        }

        private void TearDown(bool finishing)
        {
            State = 2;
            OnPause();
            DispatchState(1, finishing);
            State = 1;
            OnStop();
            DispatchState(-1, finishing);
            State = -1;
            Host.HideDialogs(this);
            if (Host.Focus != null && Host.Focus.Context == this)
            {
                Host.Focus = null;
            }
        }

        /// <summary>Makes the activity anew, as a configuration change does.</summary>
        public void Recreate()
        {
            List<Fragment> retained = (this as FragmentActivity)?.SupportFragmentManager.Fragments.Where(f => f.RetainInstance).ToList();
            TearDown(false);
            Activity next = (Activity)Activator.CreateInstance(GetType());
            Host.Current = next;
            // Passes an empty Bundle and never calls OnSaveInstanceState in this stub, unlike
            // Android, which hands the new activity the state saved from the old one.
            next.Launch(new Bundle(), retained);
        }

        public void Finish()
        {
            if (State > 0)
            {
                // Tears down at once in this stub, unlike Android, which pauses, stops and
                // destroys the activity later, from the main looper.
                TearDown(true);
            }
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public string Title { get; protected set; }

        public bool IsShowing { get; private set; }

        internal IDialogInterfaceOnDismissListener DismissListener { get; set; }

        public void SetTitle(int titleId)
        {
            Title = Context.GetString(titleId);
        }

        public void Show()
        {
            IsShowing = true;
            Host.ShowDialog((AlertDialog)this);
        }

        public void Dismiss()
        {
            IsShowing = false;
            if (Host.HideDialog((AlertDialog)this))
            {
                DismissListener?.OnDismiss(this);
            }
        }
    }

    public class AlertDialog : Dialog
    {
        public const int ButtonPositive = -1;
        public const int ButtonNegative = -2;

        internal readonly SortedDictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> m_buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

        internal AlertDialog(Context context) : base(context)
        {
        }

        public string Message { get; private set; }

        public View View { get; internal set; }

        /// <summary>The buttons' texts, positive first.</summary>
        public IEnumerable<string> ButtonTexts { get { return m_buttons.Reverse().Select(b => b.Value.text); } }

        public void SetMessage(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The icon is dropped in this stub, unlike Android, which shows it in the title.
        /// </summary>
        public void SetIconAttribute(int attrId)
        {
        }

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            m_buttons[ButtonPositive] = (text, handler);
        }

        /// <summary>The user presses a button: its handler runs, then the dialog closes.</summary>
        internal void Press(int which)
        {
            (string text, EventHandler<DialogClickEventArgs> handler) button;
            if (m_buttons.TryGetValue(which, out button))
            {
                button.handler?.Invoke(this, new DialogClickEventArgs());
            }
            if (IsShowing)
            {
                Dismiss();
            }
        }

        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog m_dialog;

            public Builder(Context context)
            {
                m_dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                m_dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                m_dialog.Message = message;
                return this;
            }

            public Builder SetIconAttribute(int attrId)
            {
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                // The value is dropped in this stub, unlike Android, which uses it to decide
                // whether Back or a tap outside the dialog cancels it.
                return this;
            }

            public Builder SetView(View view)
            {
                m_dialog.View = view;
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                m_dialog.m_buttons[ButtonPositive] = (m_dialog.Context.GetString(textId), handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                m_dialog.m_buttons[ButtonNegative] = (text, handler);
                return this;
            }

            public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener listener)
            {
                m_dialog.DismissListener = listener;
                return this;
            }

            public AlertDialog Create()
            {
                // Returns the same dialog on every call in this stub, unlike Android, which builds
                // a new dialog each time Create is called.
                return m_dialog;
            }

            public AlertDialog Show()
            {
                m_dialog.Show();
                return m_dialog;
            }
        }
    }
}

namespace Android.Support.V4.App
{
    using Android.App;
    using View = Android.Views.View;

    public class FragmentActivity : Activity
    {
        private FragmentManager m_fragmentManager;

        public FragmentManager SupportFragmentManager
        {
            get { return m_fragmentManager ?? (m_fragmentManager = new FragmentManager(this)); }
        }

        /// <summary>Attaches the fragments kept over a recreation.</summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            foreach (Fragment fragment in TakeRetained())
            {
                SupportFragmentManager.Add(fragment, null, fragment.Tag);
            }
        }

        public virtual void OnAttachFragment(Fragment fragment)
        {
        }

        internal override void DispatchState(int state, bool finishing)
        {
            foreach (Fragment fragment in SupportFragmentManager.Fragments.ToList())
            {
                SupportFragmentManager.MoveTo(fragment, state, finishing);
            }
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly FragmentActivity m_activity;
        internal readonly List<Fragment> Fragments = new List<Fragment>();

        internal FragmentManager(FragmentActivity activity)
        {
            m_activity = activity;
        }

        public Fragment FindFragmentByTag(string tag)
        {
            return Fragments.FirstOrDefault(f => f.Tag == tag);
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal void Add(Fragment fragment, ViewGroup container, string tag)
        {
            fragment.Tag = tag;
            fragment.Container = container;
            Fragments.Add(fragment);
            fragment.Activity = m_activity;
            m_activity.OnAttachFragment(fragment);
            MoveTo(fragment, m_activity.State, false);
        }

        /// <summary>Brings a fragment to a state: 1 created (with its view in its container), 2 started, -1 gone.</summary>
        internal void MoveTo(Fragment fragment, int state, bool finishing)
        {
            // Only create, create view, start, stop and destroy run in this stub; Android also
            // calls OnAttach, OnActivityCreated, OnResume, OnPause, OnDestroyView and OnDetach.
            if (state >= 1 && fragment.State < 1)
            {
                if (!fragment.Created)
                {
                    fragment.Created = true;
                    fragment.OnCreate(null);
                }
                if (fragment.Container != null)
                {
                    fragment.View = fragment.OnCreateView(m_activity.LayoutInflater, fragment.Container, null);
                    if (fragment.View != null)
                    {
                        fragment.Container.AddView(fragment.View);
                    }
                }
                fragment.State = 1;
            }
            if (state >= 2 && fragment.State < 2)
            {
                fragment.State = 2;
                fragment.OnStart();
            }
            if (state < 2 && fragment.State == 2)
            {
                fragment.State = 1;
                fragment.OnStop();
            }
            if (state < 1 && fragment.State == 1)
            {
                fragment.State = 0;
                if (fragment.View != null)
                {
                    fragment.Container?.RemoveView(fragment.View);
                    fragment.View = null;
                }
                if (finishing || !fragment.RetainInstance)
                {
                    fragment.OnDestroy();
                    fragment.Created = false;
                }
                fragment.Activity = null;
                Fragments.Remove(fragment);
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager m_manager;
        private readonly List<(Fragment fragment, ViewGroup container, string tag)> m_adds = new List<(Fragment, ViewGroup, string)>();

        internal FragmentTransaction(FragmentManager manager)
        {
            m_manager = manager;
        }

        public FragmentTransaction Add(Fragment fragment, string tag)
        {
            m_adds.Add((fragment, null, tag));
            return this;
        }

        internal FragmentTransaction Add(ViewGroup container, Fragment fragment, string tag)
        {
            m_adds.Add((fragment, container, tag));
            return this;
        }

        /// <summary>Runs the transaction at once.</summary>
        public int Commit()
        {
            foreach (var add in m_adds)
            {
                m_manager.Add(add.fragment, add.container, add.tag);
            }
            m_adds.Clear();
            // Runs the adds at once and returns 0 in this stub, unlike Android, which runs a
            // commit later on the main looper and returns a negative number when the transaction
            // is not on the back stack.
            return 0;
        }
    }

    public class Fragment : Java.Lang.Object
    {
        internal int State;
        internal bool Created;
        internal ViewGroup Container;

        public FragmentActivity Activity { get; internal set; }

        public Context Context { get { return Activity; } }

        public Bundle Arguments { get; set; }

        public bool RetainInstance { get; set; }

        public View View { get; internal set; }

        public string Tag { get; internal set; }

        public virtual bool UserVisibleHint { get; set; } = true;

        /// <summary>Throws when the fragment is not attached, as Android does.</summary>
        public string GetString(int resId)
        {
            if (Activity == null)
            {
                throw new Java.Lang.RuntimeException("Fragment " + GetType().Name + " not attached to a context.");
            }
            return Host.AppResources.GetString(resId);
        }

        /// <summary>The system shows the request once the main looper runs; a detached fragment's request is dropped.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            // Posts the request and drops it once the fragment is detached in this stub, unlike
            // Android, which starts the activity at once and throws for a detached fragment.
            new Handler().Post(() => Activity?.StartActivityForResult(intent, requestCode));
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroy()
        {
        }
    }

    public abstract class FragmentPagerAdapter : Android.Support.V4.View.PagerAdapter
    {
        private readonly FragmentManager m_manager;

        protected FragmentPagerAdapter(FragmentManager fm)
        {
            m_manager = fm;
        }

        public abstract Fragment GetItem(int position);

        /// <summary>Adds the page's fragment, or finds the one already added, with its view inside the pager.</summary>
        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            string name = "android:switcher:" + container.Id + ":" + position;
            Fragment fragment = m_manager.FindFragmentByTag(name);
            if (fragment == null)
            {
                fragment = GetItem(position);
                fragment.UserVisibleHint = false;
                m_manager.BeginTransaction().Add(container, fragment, name).Commit();
            }
            return fragment;
        }

        public override void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object item)
        {
            foreach (Fragment fragment in m_manager.Fragments.Where(f => f.Container == container))
            {
                bool visible = fragment == item;
                if (fragment.UserVisibleHint != visible)
                {
                    fragment.UserVisibleHint = visible;
                }
            }
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id)
        {
            return Host.Table.GetColor(id);
        }

        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id)
        {
            return new Android.Graphics.Drawables.Drawable(Host.ResourceName(id));
        }
    }
}
