// The start: launches the app in the stand-in Android host with Bluetooth off and in range the
// stand-in meter, a second meter and a device that is no meter, runs the main looper, reads one
// command a line from standard input and prints the screen after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using StandIn;

namespace Launcher
{
    /// <summary>
    /// Drives the app by text: the main thread only runs the looper, while a reader thread hands
    /// each command to that looper and then blocks until the resulting screen is printed, so
    /// commands and screens always alternate in the output.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Default delay between running a command and printing the screen, which gives work the
        /// app posts to the looper time to run first.
        /// </summary>
        private const int SettleMillis = 1000;
        /// <summary>
        /// The only meter that the reading and meter commands can drive; the other two devices are
        /// just added once for discovery.
        /// </summary>
        private static PowerMeter s_meter;

        public static void Main(string[] args)
        {
            // The meter with the default name and address.
            s_meter = new PowerMeter();
            Radio.Add(s_meter);
            Radio.Add(new PowerMeter(name: "PRIMES-Spare", address: "00:1A:7D:DA:71:14"));
            Radio.Add(new PowerMeter(name: "Headset", address: "00:1A:7D:DA:71:15"));
            // The tablet flag is true only when "--tablet" is one of the arguments.
            Host.Launch(typeof(CalraTro.MainActivity).Assembly, args.Contains("--tablet"));

            var handler = new Handler();
            // Starts at zero and is released once per printed screen; the reader waits once per
            // screen, so there is never more than one command in flight.
            var printed = new SemaphoreSlim(0);
            var reader = new Thread(() =>
            {
                // The first screen is printed after the app has had SettleMillis to start, before
                // any input is read.
                handler.PostDelayed(() => { Print(); printed.Release(); }, SettleMillis);
                printed.Wait();
                string line;
                // Both the end of input and "quit" stop the loop; "quit" is compared after
                // trimming, so surrounding spaces are allowed.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string command = line.Trim();
                    // A blank line is skipped without posting anything, so no screen is printed
                    // and nothing is waited for.
                    if (command.Length == 0)
                    {
                        continue;
                    }
                    // Echoes the command so that each screen in the transcript follows the command
                    // that caused it.
                    Console.WriteLine("> " + command);
                    // Execute touches views, so it runs on the looper and not on this reader
                    // thread.
                    handler.Post(() =>
                    {
                        // Kept when Execute throws, so a failed command still gets the screen
                        // printed after the normal delay.
                        int settle = SettleMillis;
                        try
                        {
                            settle = Execute(command);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("error: " + e.Message);
                        }
                        // Prints after the delay that Execute returned: "wait 3000" prints after
                        // 3000 ms, while "show" and unknown commands print at once.
                        handler.PostDelayed(() => { Print(); printed.Release(); }, settle);
                    });
                    printed.Wait();
                }
                // After input ends, the activity is finished and the looper is quit on the
                // looper's own thread; Looper.Loop then returns and Main ends.
                handler.Post(() =>
                {
                    Host.Finish();
                    Looper.MainLooper.Quit();
                });
            });
            // Because the thread is a background thread, it cannot keep the process alive once
            // Main returns, even while it is blocked in ReadLine.
            reader.IsBackground = true;
            reader.Start();
            Looper.Loop();
        }

        /// <summary>Runs one command on the main looper and returns how long to let the app settle.</summary>
        private static int Execute(string command)
        {
            // The trimmed command is not empty, so words[0] always exists.
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Keeps the original spacing after the first word: "type name Ada  L" gives "name Ada
            // L".
            string rest = command.Substring(words[0].Length).Trim();
            // A missing argument (IndexOutOfRangeException) or a number that cannot be parsed
            // (FormatException) throws here; the exception is caught on the looper and printed as
            // "error:".
            switch (words[0])
            {
                case "allow":
                case "deny":
                    // Answer returns false when no system prompt is waiting.
                    if (!Host.Answer(words[0] == "allow"))
                    {
                        Console.WriteLine("no prompt is pending");
                    }
                    break;
                case "tab":
                    Tabs().GetTabAt(int.Parse(words[1])).Select();
                    break;
                case "tap":
                    // The optional third word; it defaults to 0, meaning the first row or the
                    // first match.
                    int n = words.Length > 2 ? int.Parse(words[2]) : 0;
                    // The first match is looked up only to decide whether N means a row of a list.
                    View tapped = Find(words[1], 0);
                    // For a list, N is its row; else the N-th view with that id.
                    Tap(tapped is ListView ? tapped : Find(words[1], n), n);
                    break;
                case "type":
                    // If the view is not a TextView, the cast throws and the error is reported.
                    var field = (TextView)Find(words[1], 0);
                    field.RequestFocus();
                    // Cuts the id from rest, so the text may contain spaces: "type name Ada
                    // Lovelace" sets "Ada Lovelace".
                    field.Text = rest.Substring(words[1].Length).Trim();
                    // Sends the Done editor action, as pressing Done on the keyboard would.
                    field.OnEditorAction(ImeAction.Done);
                    break;
                case "pick":
                    View view = Find(words[1], 0);
                    // A spinner takes N as the item to select; any other view is tapped, and for a
                    // list N is its row.
                    if (view is Spinner spinner)
                    {
                        spinner.SetSelection(int.Parse(words[2]));
                    }
                    else
                    {
                        Tap(view, int.Parse(words[2]));
                    }
                    break;
                case "dialog":
                    // The last dialog in Host.Dialogs, which is also the first root that Roots
                    // searches.
                    AlertDialog dialog = Host.Dialogs.LastOrDefault();
                    if (dialog == null)
                    {
                        Console.WriteLine("no dialog is open");
                        break;
                    }
                    // Any word other than "yes" presses the negative button.
                    Host.Press(dialog, words[1] == "yes" ? AlertDialog.ButtonPositive : AlertDialog.ButtonNegative);
                    break;
                case "reading":
                    // Passes everything after "reading" unchanged to the meter.
                    s_meter.SendReading(rest);
                    break;
                case "meter":
                    // Any word other than "away" brings the meter back.
                    if (words[1] == "away")
                    {
                        s_meter.GoAway();
                    }
                    else
                    {
                        s_meter.ComeBack();
                    }
                    break;
                case "rotate":
                    Host.Rotate();
                    break;
                case "wait":
                    // The delay is the command's only effect: nothing runs, and the screen is
                    // printed after the given number of milliseconds.
                    return int.Parse(words[1]);
                case "show":
                    return 0;
                default:
                    Console.WriteLine("unknown command; commands: allow, deny, tab N, tap ID [N], type ID TEXT, pick ID N, dialog yes|no, reading KEY=VALUE..., meter away|back, rotate, wait MS, show, quit");
                    return 0;
            }
            // Every command that returns nothing of its own waits the normal delay.
            return SettleMillis;
        }

        private static TabLayout Tabs()
        {
            // Looked up on the current activity each time, so the lookup still works after a
            // rotation has replaced the activity.
            return (TabLayout)Host.Current.FindViewById(Host.ResourceId("id/tabLayout"));
        }

        private static View CurrentPage()
        {
            var pager = (ViewPager)Host.Current.FindViewById(Host.ResourceId("id/viewpager"));
            // Takes the pager child at the current item's index as the current page.
            return pager.GetChildAt(pager.CurrentItem);
        }

        /// <summary>The roots the user sees: the open dialogs' views, then the current page.</summary>
        private static IEnumerable<View> Roots()
        {
            // Dialogs are reversed so the latest one is searched first, and the page comes last; a
            // dialog's view therefore wins over a page view with the same id.
            return Host.Dialogs.Select(d => d.View).Where(v => v != null).Reverse().Append(CurrentPage());
        }

        private static IEnumerable<View> Visible(View view)
        {
            // A view that is not visible hides its whole subtree.
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                yield break;
            }
            // Pre-order traversal: a parent is yielded before its children, and children in index
            // order.
            yield return view;
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    foreach (View child in Visible(group.GetChildAt(i)))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>The n-th visible view with that id name.</summary>
        private static View Find(string idName, int n)
        {
            int id = Host.ResourceId("id/" + idName);
            // N counts matches across all roots in search order; with n = 1, the second match is
            // returned, even if it lies in a different root.
            View view = Roots().SelectMany(Visible).Where(v => v.Id == id).Skip(n).FirstOrDefault();
            if (view == null)
            {
                throw new ArgumentException("no visible view " + idName + (n > 0 ? " " + n : ""));
            }
            return view;
        }

        /// <summary>Taps a view; in a list row the row's own click, else the list's item click.</summary>
        private static void Tap(View view, int row)
        {
            if (view is ListView list)
            {
                // The row is a child index, so it counts only the rows currently laid out.
                view = list.GetChildAt(row) ?? throw new ArgumentException("no row " + row);
            }
            // Views that handle their own clicks are clicked directly, even when they sit inside a
            // list row.
            if (view.HasClickHandler || view is CompoundButton || view is EditText)
            {
                view.PerformClick();
                return;
            }
            View child = view;
            // Climbs to the ancestor whose parent is the list, that is, the row containing the
            // view.
            while (child.Parent != null && !(child.Parent is ListView))
            {
                child = child.Parent;
            }
            if (child.Parent is ListView owner)
            {
                // The row's child index is passed as both the position and the id of the item
                // click.
                int position = Enumerable.Range(0, owner.ChildCount).First(i => owner.GetChildAt(i) == child);
                // A row with its own click handler takes the click instead of the list's item
                // click.
                if (child.HasClickHandler)
                {
                    child.PerformClick();
                }
                else
                {
                    owner.PerformItemClick(child, position, position);
                }
                return;
            }
            // Outside any list, the view is clicked plainly.
            view.PerformClick();
        }

        private static string Name(int id)
        {
            string name = Host.ResourceName(id);
            // Drops the type prefix: "drawable/ic_ok" gives "ic_ok"; an unknown id gives "".
            return name == null ? "" : name.Substring(name.IndexOf('/') + 1);
        }

        private static void Print()
        {
            var screen = new StringBuilder();
            if (Host.Current == null)
            {
                // Printed in place of a screen once the activity is gone.
                Console.WriteLine("(the app is closed)");
                return;
            }
            TabLayout tabs = Tabs();
            var bar = new List<string>();
            for (int i = 0; i < tabs.TabCount; i++)
            {
                TabLayout.Tab tab = tabs.GetTabAt(i);
                // The selected tab is shown in brackets.
                string title = tab.IsSelected ? "[" + tab.Text + "]" : tab.Text;
                var icon = tab.CustomView?.FindViewById(Host.ResourceId("id/iamgeView")) as ImageView;
                var status = tab.CustomView?.FindViewById(Host.ResourceId("id/statusImage")) as ImageView;
                title += " (" + (icon == null ? "" : Name(icon.ImageResource));
                // Only the tab at index 4 has its status image shown, and only when that image is
                // set.
                if (i == 4 && status != null && status.ImageResource != 0)
                {
                    title += ", status " + Name(status.ImageResource) + " on " + status.Background;
                }
                bar.Add(title + ")");
            }
            screen.AppendLine("tabs: " + string.Join(" | ", bar));
            // The page is printed first, then each dialog, then any system prompts.
            Describe(CurrentPage(), 1, screen);
            foreach (AlertDialog dialog in Host.Dialogs)
            {
                screen.AppendLine("dialog: " + dialog.Title + (dialog.Message != null ? " - " + dialog.Message : "") + " [" + string.Join("] [", dialog.ButtonTexts) + "]");
                Describe(dialog.View, 1, screen);
            }
            foreach (Prompt prompt in Host.Prompts)
            {
                screen.AppendLine("system prompt: " + prompt);
            }
            if (Host.KeyboardShown)
            {
                screen.AppendLine("keyboard shown");
            }
            Console.Write(screen.ToString());
            Console.Out.Flush();
        }

        private static void Describe(View view, int depth, StringBuilder screen)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                return;
            }
            var line = new StringBuilder();
            // Only views with a positive id are named.
            if (view.Id > 0)
            {
                line.Append(Name(view.Id)).Append(' ');
            }
            if (view is TextView text && !string.IsNullOrEmpty(text.Text))
            {
                line.Append('"').Append(text.Text).Append("\" ");
            }
            if (view is CompoundButton button)
            {
                line.Append(button.Checked ? "[x] " : "[ ] ");
            }
            if (view is Spinner spinner)
            {
                line.Append('<').Append(spinner.SelectedItem).Append("> ");
            }
            if (view is ImageView image && image.ImageResource != 0)
            {
                line.Append("image ").Append(Name(image.ImageResource)).Append(' ');
            }
            if (view.Background != null)
            {
                line.Append("background ").Append(view.Background).Append(' ');
            }
            if (!view.Enabled)
            {
                line.Append("disabled ");
            }
            if (view.Activated)
            {
                line.Append("selected ");
            }
            // A view with nothing to show prints no line, but its children are still printed at
            // the deeper indent.
            if (line.Length > 0)
            {
                screen.Append(' ', depth * 2).Append(view.GetType().Name).Append(' ').AppendLine(line.ToString().TrimEnd());
            }
            // Draws the thermometer onto a recording canvas and lists each drawing call one indent
            // deeper.
            if (view is CalraTro.Thermometer)
            {
                var canvas = new Canvas();
                view.Draw(canvas);
                foreach (string call in canvas.Calls)
                {
                    screen.Append(' ', depth * 2 + 2).AppendLine(call);
                }
            }
            if (view is OxyPlot.Xamarin.Android.PlotView plot && plot.Model != null)
            {
                foreach (var series in plot.Model.Series.OfType<OxyPlot.Series.LineSeries>())
                {
                    // Formats with the invariant culture so the points always use a decimal point,
                    // whatever the locale.
                    screen.Append(' ', depth * 2 + 2).AppendLine("plot: " + string.Join(" ", series.Points.Select(p => "(" + p.X.ToString(CultureInfo.InvariantCulture) + ", " + p.Y.ToString(CultureInfo.InvariantCulture) + ")")));
                }
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    if (view is ListView)
                    {
                        screen.Append(' ', depth * 2 + 2).AppendLine("row " + i + ":");
                    }
                    // List rows are indented two levels, under their "row i:" header line.
                    Describe(group.GetChildAt(i), depth + (view is ListView ? 2 : 1), screen);
                }
            }
        }
    }
}
