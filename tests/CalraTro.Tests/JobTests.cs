using System;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CalraTro;
using QuaveNo;
using StandIn;
using Xunit;

namespace CalraTro.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, run from the start as the launcher runs it.</summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The meter every test connects to, with the default name and address; some tests add more
        /// meters next to it.
        /// </summary>
        private readonly PowerMeter m_meter = new PowerMeter();

        public JobTests()
        {
            Host.Reset();
            // Fixes the UI culture so every test sees the same culture whatever the machine's
            // settings are.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Radio.Add(m_meter);
        }

        public void Dispose()
        {
            Host.Reset();
        }

        private static void Until(Func<bool> condition, int millis = 8000)
        {
            // Host.Pump runs the host until the condition holds or the time runs out, and the test
            // fails on a timeout.
            Assert.True(Host.Pump(condition, millis));
        }

        /// <summary>Lets the updates already queued on the looper run.</summary>
        private static void Drain()
        {
            bool drained = false;
            // Posts a marker through a new Handler and waits for it to run. Posts run in order, so
            // by then every update queued before it has run too.
            new Android.OS.Handler().Post(() => drained = true);
            Until(() => drained);
        }

        private static T Find<T>(string id) where T : View
        {
            // Looks the id up by resource name in whichever activity is current, so after a
            // rotation it finds views in the new activity.
            return (T)Host.Current.FindViewById(Host.ResourceId("id/" + id));
        }

        private static string Text(string id)
        {
            return Find<TextView>(id).Text;
        }

        private static string String(string name)
        {
            return Host.Current.GetString(Host.ResourceId("string/" + name));
        }

        private static MainActivity Activity { get { return (MainActivity)Host.Current; } }

        private static AlertDialog Dialog(string message)
        {
            // Returns null when no open dialog has this message, so tests also use it to wait for
            // a dialog to close.
            return Host.Dialogs.FirstOrDefault(d => d.Message == message);
        }

        private static void Tab(int position)
        {
            Find<TabLayout>("tabLayout").GetTabAt(position).Select();
        }

        /// <summary>Starts the app, denies location and turns Bluetooth on.</summary>
        private static void Start(bool tablet = false)
        {
            Host.Launch(typeof(MainActivity).Assembly, tablet);
            // Two prompts come up: location first, then the request to enable Bluetooth. Each
            // Answer replies to the prompt at the front, so the first denies location and the
            // second turns Bluetooth on.
            Until(() => Host.Prompts.Count == 2);
            Host.Answer(false);
            Host.Answer(true);
            // Denying location raises a "Functionality limited" dialog, which the positive button
            // closes.
            Until(() => Host.Dialogs.Count == 1);
            Host.Press(Host.Dialogs[0], AlertDialog.ButtonPositive);
        }

        /// <summary>Searches, taps the meter, confirms and waits for its settings.</summary>
        private static void Connect()
        {
            var list = Find<ListView>("listView");
            Find<ToggleButton>("scanButton").PerformClick();
            Until(() => list.ChildCount == 1);
            list.PerformItemClick(list.GetChildAt(0), 0, 0);
            Host.Press(Dialog(String("themeEntityChooseDialogConnect")), AlertDialog.ButtonPositive);
            // Waits for both the settings layout and the closing of the progress dialog, so the
            // link is up and the meter's EEPROM has been read.
            Until(() => Find<View>("deviceSettingsLayout").Visibility == ViewStates.Visible && Host.Dialogs.Count == 0);
        }

        private void Finished(string values)
        {
            // Sends an idle reading ahead of the finished one. The finished reading is also
            // written into the meter's history ring, which the history test reads back.
            m_meter.SendReading("status=idle");
            m_meter.SendReading("status=finished " + values);
        }

        [Fact]
        public void Start_shows_five_tabs_on_the_connection_page_and_asks_for_location_and_bluetooth()
        {
            Host.Launch(typeof(MainActivity).Assembly);
            var tabs = Find<TabLayout>("tabLayout");
            // The pager starts on the Connection page, index 3, so its tab is the one selected.
            Assert.Equal(new[] { "Main", "Series", "Graph", "Connection", "Status" }, Enumerable.Range(0, 5).Select(i => tabs.GetTabAt(i).Text));
            Assert.Equal("ic_info_grey_24dp", Host.ResourceName(((ImageView)tabs.GetTabAt(4).CustomView.FindViewById(Host.ResourceId("id/iamgeView"))).ImageResource).Split('/')[1]);
            Assert.Equal(3, Find<ViewPager>("viewpager").CurrentItem);
            Assert.True(tabs.GetTabAt(3).IsSelected);

            Until(() => Host.Prompts.Count == 2);
            Assert.Contains("ACCESS_FINE_LOCATION", Host.Prompts[0].ToString());
            // After location is denied, the Bluetooth request moves to the front of the prompts
            // while the limited-functionality dialog is shown.
            Host.Answer(false);
            Until(() => Host.Dialogs.Any(d => d.Title == "Functionality limited"));
            Assert.Contains("REQUEST_ENABLE", Host.Prompts[0].ToString());
            Host.Answer(true);
            Assert.True(BluetoothAdapter.DefaultAdapter.IsEnabled);
        }

        [Fact]
        public void Search_lists_each_meter_name_once_and_the_toggle_follows_discovery()
        {
            Radio.Add(new PowerMeter(name: "Headset", address: "00:00:00:00:00:01"));
            Radio.Add(new PowerMeter(name: "primes-StandIn", address: "00:00:00:00:00:02"));
            Radio.Add(new PowerMeter(address: "00:00:00:00:00:03"));
            Start();
            var scan = Find<ToggleButton>("scanButton");
            var list = Find<ListView>("listView");

            scan.PerformClick();
            Assert.True(BluetoothAdapter.DefaultAdapter.IsDiscovering);
            Until(() => !scan.Checked);
            // Two meters share the default name PRIMES-StandIn and give one row, shown as
            // "StandIn". The Headset gives no row, and "primes-StandIn" keeps its name as it
            // stands.
            Assert.Equal(new[] { "StandIn", "primes-StandIn" }, Enumerable.Range(0, list.ChildCount).Select(i => ((TextView)list.GetChildAt(i).FindViewById(Host.ResourceId("id/text"))).Text));

            // A click during discovery leaves it running, and a second click stops it.
            scan.PerformClick();
            Assert.True(BluetoothAdapter.DefaultAdapter.IsDiscovering);
            scan.PerformClick();
            Assert.False(BluetoothAdapter.DefaultAdapter.IsDiscovering);
        }

        [Fact]
        public void Connect_reads_the_eeprom_and_tapping_the_connected_meter_disconnects_it()
        {
            Start();
            Assert.False(Find<Button>("buttonHistory").Enabled);
            Connect();
            var row = Find<ListView>("listView").GetChildAt(0);
            Assert.Equal("drawable/ic_bluetooth_black", Host.ResourceName(((ImageView)row.FindViewById(Host.ResourceId("id/image"))).ImageResource));
            Assert.Equal(DataTypeMapping.ConnectionStatus_Connected, Activity.GetConnection().GetConnectedDevice().ConnectionStatus);
            // The meter stores light-off time 10 and the field shows 30, three times the stored
            // value; the user-parameter test checks the same factor the other way.
            Assert.Equal("30", Text("timeLightOff"));
            Assert.True(Find<Button>("buttonHistory").Enabled);

            Find<ListView>("listView").PerformItemClick(row, 0, 0);
            Host.Press(Dialog(String("themeEntityChooseDialogDisconnect")), AlertDialog.ButtonPositive);
            Assert.Null(Activity.GetConnection().GetConnectedDevice());
            Assert.Equal(ViewStates.Gone, Find<View>("deviceSettingsLayout").Visibility);
            // Disconnecting on the app side also closes the meter's link, which its serving thread
            // sees as a failed read.
            Until(() => !m_meter.IsLinked);
        }

        [Fact]
        public void A_link_that_cannot_be_opened_closes_the_progress_dialog_and_searches_again()
        {
            Start();
            var list = Find<ListView>("listView");
            Find<ToggleButton>("scanButton").PerformClick();
            Until(() => list.ChildCount == 1);
            // Discovery is stopped and then the meter leaves range, so the row stays but opening
            // the link fails.
            Find<ToggleButton>("scanButton").PerformClick();
            m_meter.GoAway();

            list.PerformItemClick(list.GetChildAt(0), 0, 0);
            Host.Press(Dialog(String("themeEntityChooseDialogConnect")), AlertDialog.ButtonPositive);
            // After the failure the progress dialog closes and the app searches again on its own.
            Until(() => Host.Dialogs.Count == 0 && BluetoothAdapter.DefaultAdapter.IsDiscovering);

            m_meter.ComeBack();
            // Once the meter is back, the running discovery finds it and the app connects without
            // another tap.
            Until(() => Activity.GetConnection().GetConnectedDevice() != null && Activity.GetConnection().IsInitialized);
        }

        [Fact]
        public void User_parameters_are_written_to_the_meter()
        {
            Start();
            Connect();
            Find<CheckBox>("enableInterlock").PerformClick();
            Find<Spinner>("timePowerOffSpinner").SetSelection(5);
            var lightOff = Find<EditText>("timeLightOff");
            lightOff.Text = "45";
            lightOff.OnEditorAction(ImeAction.Done);
            // Text that is not a number is given up, so 45 remains the value that gets sent.
            lightOff.Text = "many";
            lightOff.OnEditorAction(ImeAction.Done);
            Find<Button>("sendUserparameter").PerformClick();

            // Backlight (from the meter) and interlock, 120 min, 45 / 3, contrast 40.
            Until(() => m_meter.Image.Skip(PowerMeter.UserBitsOffset).Take(8).SequenceEqual(new byte[] { 0, 3, 0, 120, 0, 15, 0, 40 }));
        }

        [Fact]
        public void Live_readings_fill_the_main_page_and_raise_the_warnings()
        {
            Start();
            Connect();
            m_meter.SendReading("status=running absorber=75 battery=3400 capacity=2500 power=100 bursttime=30000");
            // Absorber temperature is shown with three decimals.
            Until(() => Text("temperatureTextView") == "75.000");
            Assert.Equal(" in °C", Text("temperatureUnitTextView"));
            Assert.Equal("45 %", Text("batteryTextView"));
            Assert.Equal("2500 J", Text("capacityTextView"));
            Assert.Equal(String("measure_running"), Text("measurementTextView"));
            var bars = Enumerable.Range(1, 10).Select(i => Find<View>("capLevel" + i).Background.ToString()).ToList();
            // The capacity gauge is judged by background: eight of its ten bars must share the
            // first bar's background.
            Assert.Equal(8, bars.Count(b => b == bars[0]));
            // 75 °C sets the warning frame and the absorber message, and the Status tab's icon
            // turns red. A later 25 °C reading clears all three.
            Assert.Equal("drawable/mainlayout_framewarning", Find<View>("temperatureLayout").Background.ToString());
            Until(() => Find<View>("absorberTemperatureMessage").Visibility == ViewStates.Visible);
            Assert.Equal(ViewStates.Visible, Find<View>("capacityLevelMessage").Visibility);
            var status = (ImageView)Find<TabLayout>("tabLayout").GetTabAt(4).CustomView.FindViewById(Host.ResourceId("id/statusImage"));
            Until(() => Host.ResourceName(status.ImageResource) == "drawable/redcircle");

            m_meter.SendReading("status=running absorber=25 battery=3400 capacity=2500 power=100 bursttime=100");
            Until(() => Find<View>("temperatureLayout").Background.ToString() == "drawable/recphased");
            Assert.Equal(ViewStates.Gone, Find<View>("absorberTemperatureMessage").Visibility);
            Until(() => Host.ResourceName(status.ImageResource) == "drawable/greencircle");

            // Readings that come while an update waits on the looper are dropped, not queued.
            m_meter.SendReading("status=running capacity=3100");
            m_meter.SendReading("status=running capacity=3200");
            m_meter.SendReading("status=running capacity=3300");
            // Every reading raises the stored maximum to 3300, even the ones whose view update is
            // dropped; this waits on the activity rather than pumping the looper, so the queued
            // update has not run yet.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Activity.GetDeviceCapacityMaximum() == 3300, 8000));
            System.Threading.Thread.Sleep(200);
            // A tap meanwhile posts its own update at once, without waiting for the queued one.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Find<Button>("addSetPointButton").PerformClick();
            // The tap has to return well within a second, which it cannot do if it waits for the
            // pending update.
            Assert.True(watch.ElapsedMilliseconds < 1000);
            Drain();
            // After the queue is drained, the text shows the first of the three readings, 3100 J,
            // since the 3200 and 3300 updates were dropped.
            Assert.Equal("3100 J", Text("capacityTextView"));

            // The thermometer's scale starts at the range's minimum, as its fill does.
            var gauge = Find<Thermometer>("gaugeThermometer");
            gauge.SetRange(20, 100);
            gauge.SetValue(30);
            var canvas = new Android.Graphics.Canvas();
            gauge.Draw(canvas);
            // Canvas calls are text records. The grey line's third token is its end point "x,y",
            // and the call just before the "30" label is the tick, whose second token is its
            // point.
            string fill = canvas.Calls.Single(c => c.StartsWith("line") && c.Contains("#9E9E9E")).Split(' ')[2];
            string tick = canvas.Calls[canvas.Calls.FindIndex(c => c.StartsWith("text \"30\"")) - 1].Split(' ')[1];
            // Compares only the y parts: for value 30 on a 20..100 range, the fill's end and the
            // 30 tick are at the same height.
            Assert.Equal(fill.Split(',')[1], tick.Split(',')[1]);

            // A Main page view made anew shows the capacity bars.
            var main = (MainFragment)Activity.SupportFragmentManager.FindFragmentByTag("android:switcher:" + Host.ResourceId("id/viewpager") + ":0");
            View page = main.OnCreateView(Activity.LayoutInflater, null, null);
            m_meter.SendReading("status=running capacity=3200");
            // The view made anew is not shown anywhere, yet the next reading still has to reach
            // its bars.
            Until(() => Enumerable.Range(1, 10).Count(i => page.FindViewById(Host.ResourceId("id/capLevel" + i)).Background?.ToString() == bars[0]) == 8);
        }

        [Fact]
        public void A_finished_measurement_shows_its_results_and_fills_or_overwrites_a_series_row()
        {
            Start();
            Connect();
            Finished("power=120 energy=10 ontime=400 offtime=100 pulses=3 capacity=2500 absorber=30");
            Until(() => Text("numberOfPulsesTextView") == "3");
            // The meter's history formula gives corrected burst time 400 + 100 + 100 / (3 - 1) =
            // 550 and burst time 400 + 100 = 500.
            Assert.Equal("25", Text("peakPowerTextView"));
            Assert.Equal("10", Text("measuredEnergyTextView"));
            Assert.Equal("550", Text("corrBurstTimeTextView"));
            Assert.Equal("500", Text("burstTimeTextView"));
            Assert.Equal(String("measure_finished"), Text("measurementTextView"));
            Until(() => Find<View>("minimumEnergyMessage").Visibility == ViewStates.Visible);
            // The finished text later turns back to "not found" without any new reading.
            Until(() => Text("measurementTextView") == String("measure_not_found"), 8000);

            Find<Button>("addSetPointButton").PerformClick();
            var rows = Find<ListView>("setPointListView");
            Until(() => rows.ChildCount == 2);
            // Tapping row 0 selects it, so the next finished reading overwrites that row instead
            // of adding one. The count stays 2 and the selection moves on to row 1.
            rows.GetChildAt(0).PerformClick();
            Finished("power=200 energy=100 ontime=400 pulses=1");
            Until(() => Activity.GetSetPoints()[0].Power == 200);
            Assert.Equal(2, Activity.GetSetPoints().Count);
            Assert.Same(Activity.GetSetPoints()[1], Activity.GetSelectedSetPoint());
        }

        [Fact]
        public void History_replaces_the_series_with_the_meters_stored_results()
        {
            Start();
            Connect();
            Finished("power=120 ontime=400 offtime=100 pulses=3");
            Until(() => Activity.GetSetPoints().Count == 1);
            Finished("power=200 ontime=500 pulses=1");
            Until(() => Activity.GetSetPoints().Count == 2);
            // Empties the series, so the rows that follow can only come from the meter's history.
            Activity.ClearMeasurements();

            Find<Button>("buttonHistory").PerformClick();
            Until(() => Activity.GetSetPoints().Count == 2);
            // History rows come back newest first: 200 mW-based power before 120, with 1 and 3
            // pulses in the same order.
            Assert.Equal(new[] { 200.0, 120.0 }, Activity.GetSetPoints().Select(s => s.Power));
            Assert.Equal(new[] { 1.0, 3.0 }, Activity.GetSetPoints().Select(s => s.NumberOfPulses));
        }

        [Fact]
        public void Series_rows_are_added_selected_included_removed_and_cleared()
        {
            Start();
            Tab(1);
            var rows = Find<ListView>("setPointListView");
            Find<Button>("addSetPointButton").PerformClick();
            Find<Button>("addSetPointButton").PerformClick();
            Until(() => rows.ChildCount == 2);
            // The index column counts from 1.
            Assert.Equal("2", ((TextView)rows.GetChildAt(1).FindViewById(Host.ResourceId("id/setpointindex_column"))).Text);

            rows.GetChildAt(0).PerformClick();
            Assert.True(rows.GetChildAt(0).Activated);
            Assert.Same(Activity.GetSetPoints()[0], Activity.GetSelectedSetPoint());
            // Tapping the selected row again clears the selection.
            rows.GetChildAt(0).PerformClick();
            Assert.Null(Activity.GetSelectedSetPoint());

            rows.GetChildAt(1).FindViewById(Host.ResourceId("id/included")).PerformClick();
            // New rows start out excluded; tapping the checkbox sets IsEnabled to 1.
            Assert.Equal(1, Activity.GetSetPoints()[1].IsEnabled);

            var last = Activity.GetSetPoints()[1];
            Find<Button>("removeSetPointButton").PerformClick();
            Until(() => rows.ChildCount == 1);
            Assert.DoesNotContain(last, Activity.GetSetPoints());
            Find<Button>("addSetPointButton").PerformClick();
            Find<Button>("clearSetPointsButton").PerformClick();
            Until(() => rows.ChildCount == 0);
        }

        [Fact]
        public void Graph_shows_the_included_rows_as_points()
        {
            Start();
            Connect();
            Finished("power=120 ontime=400 pulses=1");
            Finished("power=200 ontime=400 pulses=1");
            Tab(1);
            Until(() => Find<ListView>("setPointListView").ChildCount == 2);
            Find<ListView>("setPointListView").GetChildAt(1).FindViewById(Host.ResourceId("id/included")).PerformClick();
            Tab(2);
            var points = Find<ListView>("pointListView");
            // Only the included row gives a point; its x is its row number 2 and its y its power
            // 200.
            Until(() => points.ChildCount == 1);
            Assert.Equal("2", ((TextView)points.GetChildAt(0).FindViewById(Host.ResourceId("id/xColumn"))).Text);
            Assert.Equal("200", ((TextView)points.GetChildAt(0).FindViewById(Host.ResourceId("id/yColumn"))).Text);
            var series = (OxyPlot.Series.LineSeries)Find<OxyPlot.Xamarin.Android.PlotView>("plotView").Model.Series[0];
            Assert.Equal(new[] { new OxyPlot.DataPoint(2, 200) }, series.Points);

            // Once the readings' queued updates have run, a row added before the included one
            // moves its point on.
            Drain();
            Tab(1);
            Find<ListView>("setPointListView").GetChildAt(0).PerformClick();
            Find<Button>("addSetPointButton").PerformClick();
            Tab(2);
            // With row 0 selected, the added row pushes the included row down, so its point moves
            // from x 2 to x 3.
            Until(() => ((TextView)points.GetChildAt(0).FindViewById(Host.ResourceId("id/xColumn"))).Text == "3");
            Assert.Equal(new[] { new OxyPlot.DataPoint(3, 200) }, series.Points);
        }

        [Fact]
        public void Status_shows_the_device_and_the_app_version()
        {
            Start();
            // The Status page is selected before connecting, so it is already showing when the
            // meter's EEPROM arrives.
            Tab(4);
            Connect();
            Until(() => Text("deviceNameTextView") == PowerMeter.DefaultDeviceName);
            // These come from the meter's EEPROM image: serial, firmware release 4, firmware index
            // 2 and type 3. The software version is the app's own.
            Assert.Equal("1234567", Text("serialNumberTextView"));
            Assert.Equal("4", Text("firmwareReleaseTextView"));
            Assert.Equal("2", Text("firmwareIndexTextView"));
            Assert.Equal("3", Text("deviceTypeTextView"));
            Assert.Equal("1.0.4", Text("softwareVersionTextView"));
        }

        [Fact]
        public void A_lost_link_warns_searches_and_reconnects_when_the_meter_is_back()
        {
            Start();
            Connect();
            PrimesDevice device = Activity.GetConnection().GetConnectedDevice();
            m_meter.GoAway();
            // Losing range marks the device ConnectionError, raises the offline warning, empties
            // the list and starts a search.
            Until(() => Dialog(String("availability_offline_warning")) != null);
            Assert.Equal(DataTypeMapping.ConnectionStatus_ConnectionError, device.ConnectionStatus);
            Until(() => Find<ListView>("listView").ChildCount == 0);
            Assert.True(BluetoothAdapter.DefaultAdapter.IsDiscovering);

            m_meter.ComeBack();
            Until(() => Activity.GetConnection().GetConnectedDevice() != null && Activity.GetConnection().IsInitialized);
            // Reconnecting closes the offline warning again.
            Until(() => Dialog(String("availability_offline_warning")) == null);
        }

        [Fact]
        public void Selecting_a_tab_shows_its_page_hides_the_keyboard_and_refreshes_the_main_results()
        {
            Start();
            Connect();
            Finished("power=120 ontime=400 pulses=1");
            Until(() => Text("peakPowerTextView") != "---");
            string peak = Text("peakPowerTextView");
            // Blanks the value by hand, so the check below can only pass if selecting the Main tab
            // writes it again.
            Find<TextView>("peakPowerTextView").Text = "";
            Find<EditText>("timeLightOff").PerformClick();
            // Tapping the edit field brings up the keyboard, and changing tab has to hide it.
            Assert.True(Host.KeyboardShown);

            Tab(0);
            Assert.Equal(0, Find<ViewPager>("viewpager").CurrentItem);
            Assert.False(Host.KeyboardShown);
            Assert.Equal(peak, Text("peakPowerTextView"));
        }

        [Fact]
        public void Rotating_a_tablet_keeps_the_connection_readings_and_series()
        {
            Start(tablet: true);
            Connect();
            Finished("power=120 energy=60 ontime=400 pulses=1");
            Until(() => Activity.GetSetPoints().Count == 1);
            // Keeps the old activity and its finished text view, to compare with after the
            // rotation.
            var before = Host.Current;
            BaseConnection connection = Activity.GetConnection();
            var finishedText = Find<TextView>("measurementTextView");
            Until(() => finishedText.Text == String("measure_finished"));

            Host.Rotate();
            Assert.NotSame(before, Host.Current);
            // Rotation makes a new activity but keeps the same connection object, the settings
            // layout and the series row.
            Assert.Same(connection, Activity.GetConnection());
            Assert.Equal(ViewStates.Visible, Find<View>("deviceSettingsLayout").Visibility);
            Assert.Equal(1, Find<ListView>("setPointListView").ChildCount);
            Tab(0);
            Assert.Equal("150", Text("peakPowerTextView"));

            m_meter.SendReading("status=running absorber=33 battery=3600 capacity=2500");
            Until(() => Text("temperatureTextView") == "33.000");
            // The finished text of the page before the rotation still turns back.
            Until(() => finishedText.Text == String("measure_not_found"));
        }
    }
}
