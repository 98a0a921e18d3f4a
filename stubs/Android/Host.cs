// Stand-in of the Android system around the app: it launches the activity, keeps the
// registered receivers, the shown dialogs, the pending system prompts and the app's resources,
// and lets the launcher and the tests act as the user and the system do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Android.Views;

namespace StandIn
{
    /// <summary>A system request waiting for the user: a permission or an activity started for a result.</summary>
    public class Prompt
    {
        public string[] Permissions;
        public Intent Intent;
        public int RequestCode;

        public override string ToString()
        {
            return Intent != null ? "Allow the app to run " + Intent.Action + "?" : "Allow the app to use " + string.Join(", ", Permissions) + "?";
        }
    }

    public static class Host
    {
        private static readonly object s_lock = new object();
        private static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> s_receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();
        private static readonly List<AlertDialog> s_dialogs = new List<AlertDialog>();
        private static readonly List<Prompt> s_prompts = new List<Prompt>();
        private static readonly HashSet<string> s_granted = new HashSet<string>();

        internal static ResourceTable Table;
        internal static readonly Resources AppResources = new Resources();
        internal static readonly AssetManager Assets = new AssetManager();
        internal static readonly Configuration Configuration = new Configuration();
        internal static readonly DisplayMetrics DisplayMetrics = new DisplayMetrics();

        /// <summary>The running activity.</summary>
        public static Activity Current { get; internal set; }

        public static bool Tablet { get; private set; }

        public static bool KeyboardShown { get; internal set; }

        internal static View Focus { get; set; }

        public static List<AlertDialog> Dialogs
        {
            get { lock (s_lock) { return s_dialogs.ToList(); } }
        }

        public static List<Prompt> Prompts
        {
            get { lock (s_lock) { return s_prompts.ToList(); } }
        }

        /// <summary>
        /// The screen is fixed at 360 by 640 dp for a phone and 800 by 1280 dp for a tablet, both
        /// at density 2, unlike real devices. For example, a tablet in landscape gets WidthPixels =
        /// 2 * 1280 = 2560.
        /// </summary>
        private static void SetScreen(bool tablet, bool landscape)
        {
            Tablet = tablet;
            int shortSide = tablet ? 800 : 360;
            int longSide = tablet ? 1280 : 640;
            Configuration.SmallestScreenWidthDp = shortSide;
            Configuration.Orientation = landscape ? Orientation.Landscape : Orientation.Portrait;
            DisplayMetrics.Density = 2;
            DisplayMetrics.WidthPixels = 2 * (landscape ? longSide : shortSide);
        }

        /// <summary>Starts the activity marked MainLauncher in the given assembly on a phone or a tablet.</summary>
        public static Activity Launch(Assembly app, bool tablet = false)
        {
            Type type = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Table = new ResourceTable(app.GetType(type.Namespace + ".Resource"));
            SetScreen(tablet, false);
            Activity activity = (Activity)Activator.CreateInstance(type);
            Current = activity;
            activity.Launch(null, null);
            return activity;
        }

        /// <summary>Turns the device: a tablet's activity that follows the sensor is made anew.</summary>
        public static void Rotate()
        {
            Activity old = Current;
            // Only an activity that asked for Sensor orientation is turned and recreated. On
            // Android, an activity with an unspecified orientation also turns when the system
            // allows auto-rotation.
            if (old == null || old.RequestedOrientation != Android.Content.PM.ScreenOrientation.Sensor)
            {
                return;
            }
            SetScreen(Tablet, Configuration.Orientation != Orientation.Landscape);
            old.Recreate();
        }

        /// <summary>Ends the running activity, as the back key does.</summary>
        public static void Finish()
        {
            Current?.Finish();
            Current = null;
        }

        /// <summary>Ends the activity and forgets everything, for the next test.</summary>
        public static void Reset()
        {
            Finish();
            Looper.MainLooper.Clear();
            lock (s_lock)
            {
                s_receivers.Clear();
                s_dialogs.Clear();
                s_prompts.Clear();
                s_granted.Clear();
            }
            KeyboardShown = false;
            Focus = null;
            Radio.Reset();
            SetScreen(false, false);
        }

        /// <summary>Runs the main looper on this thread until the condition holds; false on time-out.</summary>
        public static bool Pump(Func<bool> condition, int timeoutMillis = 8000)
        {
            return Looper.MainLooper.RunUntil(condition, timeoutMillis);
        }

        /// <summary>Answers the oldest pending prompt.</summary>
        public static bool Answer(bool allow)
        {
            Prompt prompt;
            lock (s_lock)
            {
                if (s_prompts.Count == 0)
                {
                    return false;
                }
                prompt = s_prompts[0];
                s_prompts.RemoveAt(0);
            }
            // An answered activity prompt returns without sending any activity result to the
            // activity, unlike Android, which calls OnActivityResult with the request code.
            // Allowing a Bluetooth enable request switches the default adapter on directly.
            if (prompt.Intent != null)
            {
                if (allow && prompt.Intent.Action == BluetoothAdapter.ActionRequestEnable)
                {
                    BluetoothAdapter.DefaultAdapter.Enable();
                }
                return true;
            }
            // One answer covers every permission in the prompt, unlike Android, where the user may
            // grant some permissions and deny others. The results still reach the activity later,
            // through the main looper.
            var results = new Android.Content.PM.Permission[prompt.Permissions.Length];
            for (int i = 0; i < results.Length; i++)
            {
                if (allow)
                {
                    lock (s_lock) { s_granted.Add(prompt.Permissions[i]); }
                }
                results[i] = allow ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
            }
            new Handler().Post(() => Current?.OnRequestPermissionsResult(prompt.RequestCode, prompt.Permissions, results));
            return true;
        }

        /// <summary>Presses a button of a shown dialog (-1 positive, -2 negative); its handler runs, then it closes.</summary>
        public static void Press(AlertDialog dialog, int which)
        {
            dialog.Press(which);
        }

        /// <summary>Broadcasts an intent to the receivers registered for its action, on the main looper.</summary>
        public static void SendBroadcast(Intent intent)
        {
            new Handler().Post(() =>
            {
                List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> receivers;
                lock (s_lock) { receivers = s_receivers.ToList(); }
                foreach (var entry in receivers)
                {
                    bool registered;
                    lock (s_lock) { registered = s_receivers.Contains(entry); }
                    if (registered && entry.filter.HasAction(intent.Action))
                    {
                        entry.receiver.OnReceive(entry.context, intent);
                    }
                }
            });
        }

        /// <summary>The resource name of an id, such as "id/scanButton", or null.</summary>
        public static string ResourceName(int id)
        {
            return Table?.NameOf(id);
        }

        /// <summary>The id of a resource name such as "id/scanButton", or 0.</summary>
        public static int ResourceId(string name)
        {
            return Table == null ? 0 : Table.IdOf(name);
        }

        internal static bool IsGranted(string permission)
        {
            lock (s_lock) { return s_granted.Contains(permission); }
        }

        internal static void Register(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (s_lock) { s_receivers.Add((context, receiver, filter)); }
        }

        internal static void Unregister(BroadcastReceiver receiver)
        {
            lock (s_lock) { s_receivers.RemoveAll(r => r.receiver == receiver); }
        }

        internal static void AddPrompt(Prompt prompt)
        {
            lock (s_lock) { s_prompts.Add(prompt); }
        }

        internal static void ShowDialog(AlertDialog dialog)
        {
            lock (s_lock)
            {
                if (!s_dialogs.Contains(dialog))
                {
                    s_dialogs.Add(dialog);
                }
            }
        }

        internal static bool HideDialog(AlertDialog dialog)
        {
            lock (s_lock) { return s_dialogs.Remove(dialog); }
        }

        /// <summary>Closes the dialogs of an activity whose window goes away.</summary>
        internal static void HideDialogs(Context context)
        {
            lock (s_lock) { s_dialogs.RemoveAll(d => d.Context == context); }
        }
    }

    /// <summary>The app's resources: ids from its Resource class, values and files from its Resources folder.</summary>
    internal class ResourceTable
    {
        private readonly Dictionary<int, string> m_names = new Dictionary<int, string>();
        private readonly Dictionary<string, int> m_ids = new Dictionary<string, int>();
        private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_colors = new Dictionary<string, string>();
        private readonly Dictionary<string, string[]> m_arrays = new Dictionary<string, string[]>();
        private readonly string m_folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        public ResourceTable(Type resource)
        {
            foreach (Type owner in new[] { resource, typeof(Android.Resource) })
            {
                foreach (Type nested in owner.GetNestedTypes())
                {
                    foreach (FieldInfo field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        string name = nested.Name.ToLowerInvariant() + "/" + field.Name;
                        int id = (int)field.GetValue(null);
                        m_names[id] = name;
                        m_ids[name] = id;
                    }
                }
            }
            // The framework's OK and Yes strings are fixed English text here, unlike Android,
            // which gives them in the device's language.
            m_strings["string/Ok"] = "OK";
            m_strings["string/Yes"] = "Yes";
            foreach (string file in Directory.GetFiles(Path.Combine(m_folder, "values"), "*.xml"))
            {
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                {
                    string name = (string)element.Attribute("name");
                    if (element.Name == "string")
                    {
                        // Only the escapes \', \" and \n are undone here. Android also collapses
                        // whitespace and handles other escapes and quoted text.
                        m_strings["string/" + name] = element.Value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");
                    }
                    else if (element.Name == "color")
                    {
                        m_colors["color/" + name] = element.Value.Trim();
                    }
                    else if (element.Name == "string-array")
                    {
                        m_arrays["array/" + name] = element.Elements("item").Select(i => Reference(i.Value)).ToArray();
                    }
                }
            }
        }

        public string NameOf(int id)
        {
            string name;
            return m_names.TryGetValue(id, out name) ? name : null;
        }

        public int IdOf(string name)
        {
            int id;
            return m_ids.TryGetValue(name, out id) ? id : 0;
        }

        private string Required(int id)
        {
            string name = NameOf(id);
            if (name == null)
            {
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            }
            return name;
        }

        public string GetString(int id)
        {
            return m_strings[Required(id)];
        }

        public string[] GetArray(int id)
        {
            return m_arrays[Required(id)];
        }

        public int GetColor(int id)
        {
            string value = m_colors[Required(id)].TrimStart('#');
            uint argb = Convert.ToUInt32(value, 16);
            return (int)(value.Length <= 6 ? argb | 0xFF000000 : argb);
        }

        /// <summary>Text of a value that may be a reference such as "@string/name".</summary>
        public string Reference(string value)
        {
            if (value != null && value.StartsWith("@string/"))
            {
                return m_strings["string/" + value.Substring(8)];
            }
            return value;
        }

        /// <summary>The XML file of a layout or menu id.</summary>
        public XElement Load(int id)
        {
            string name = Required(id);
            return XDocument.Load(Path.Combine(m_folder, name + ".xml")).Root;
        }
    }
}
