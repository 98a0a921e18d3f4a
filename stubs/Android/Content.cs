// Stand-in of Android.Content (contexts, intents, receivers, resources) and of the framework's
// own Android.Resource and Android.Manifest constants. Resources are read from the app's
// Resources folder beside the build output.
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Util;
using StandIn;

namespace Android
{
    public sealed partial class Manifest
    {
        public sealed partial class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }

    public sealed partial class Resource
    {
        public sealed partial class Attribute
        {
            public const int AlertDialogIcon = 0x01010355;
        }

        public sealed partial class Layout
        {
            public const int SimpleSpinnerItem = 0x01090008;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
        }

        public sealed partial class String
        {
            public const int Ok = 0x0104000a;
            public const int Yes = 0x01040013;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        Sensor = 4
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Portrait = 1,
        Landscape = 2
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
        public int SmallestScreenWidthDp { get; set; }
    }

    public class AssetManager : Java.Lang.Object
    {
        internal string PathOf(string fileName)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
        }
    }

    public class Resources : Java.Lang.Object
    {
        public Configuration Configuration { get { return Host.Configuration; } }
        public DisplayMetrics DisplayMetrics { get { return Host.DisplayMetrics; } }

        public string GetString(int id)
        {
            return Host.Table.GetString(id);
        }

        public string[] GetStringArray(int id)
        {
            return Host.Table.GetArray(id);
        }

        public class NotFoundException : System.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Content
{
    using Android.Content.PM;
    using Android.Content.Res;

    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        public virtual Resources Resources { get { return Host.AppResources; } }

        public virtual AssetManager Assets { get { return Host.Assets; } }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        /// <summary>
        /// Only the input method service exists in this stub, and any other name gives null, unlike
        /// Android, which returns a manager for each system service name it knows.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name)
        {
            return name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;
        }

        public virtual Permission CheckSelfPermission(string permission)
        {
            return Host.IsGranted(permission) ? Permission.Granted : Permission.Denied;
        }

        /// <summary>
        /// Any receiver registered here is always answered with null, unlike Android, which returns
        /// the newest sticky broadcast that matches the filter.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Host.Register(this, receiver, filter);
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            Host.Unregister(receiver);
        }
    }

    public class ContextWrapper : Context
    {
        private static readonly Context s_base = new Context();

        /// <summary>
        /// Every wrapper shares one plain static context here, unlike Android, where the base
        /// context is the particular context that the wrapper was built around.
        /// </summary>
        public Context BaseContext { get { return s_base; } }
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, Java.Lang.Object> m_extras = new Dictionary<string, Java.Lang.Object>();

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public Intent PutExtra(string name, IParcelable value)
        {
            m_extras[name] = value as Java.Lang.Object;
            return this;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            Java.Lang.Object value;
            return m_extras.TryGetValue(name, out value) ? value : null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> m_actions = new List<string>();

        public IntentFilter(string action)
        {
            m_actions.Add(action);
        }

        public void AddAction(string action)
        {
            m_actions.Add(action);
        }

        public bool HasAction(string action)
        {
            return m_actions.Contains(action);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface IDialogInterface
    {
    }

    public interface IDialogInterfaceOnDismissListener
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public class DialogClickEventArgs : EventArgs
    {
    }
}
