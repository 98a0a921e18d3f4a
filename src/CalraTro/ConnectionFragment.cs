/*
 * Shows the device list and settings of the connection page and drives connecting through the main
 * activity. A tap opens a confirm dialog that disconnects, connects or swaps devices and shows a
 * non-cancelable progress dialog. The main activity later calls UpdateConnection to refresh the
 * list, UpdateEEPROM to mark the device connected, fill the settings and close the dialog, or
 * UpdateFragmentsWithError to close it. The controls write into the main activity's user parameter
 * object, SetupSettings reads it back, and the send button packs it into two EEPROM frames.
 * OnCreateView must run before OnStart, which uses its list view.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Content.Res;
using QuaveNo;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace CalraTro
{
    /// <summary>
    /// Acts as the click listener for the checkboxes and the send button and as the item-selected
    /// listener for the power-off spinner, so one instance handles all of them by view id.
    /// </summary>
    public class ConnectionFragment : MISADEXBaseFragment, View.IOnClickListener, AdapterView.IOnItemSelectedListener
    {
        /// <summary>
        /// Its checked state drives scanning, and unchecking it from code, as UpdateConnection
        /// does, also stops the search through the CheckedChange handler.
        /// </summary>
        private ToggleButton scanButton;

        private CheckBox enableBacklightCheckBox;
        private CheckBox enableInterlockCheckBox;
        private CheckBox autoActivateCheckBox;
        private CheckBox enableLightCheckBox;

        private EditText timeLightOffEditText;

        private Button sendUserparameterButton;

        /// <summary>
        /// Visible only while a connected device's settings are loaded; EnableView keeps it and
        /// scanButton mutually exclusive.
        /// </summary>
        private LinearLayout deviceSettingsLayout;

        private Spinner timePowerOffSpinner;

        private ListView lv;
        private DeviceListAdapter deviceListAdapter;

        /// <summary>
        /// Non-cancelable dialog shown while connecting; only UpdateEEPROM and
        /// UpdateFragmentsWithError dismiss it.
        /// </summary>
        private AlertDialog mProgressDlg;

        /// <summary>
        /// Backing list handed to deviceListAdapter, which reads this same object for Count and for
        /// each row, so refilling it in place changes what the list shows.
        /// </summary>
        private List<DeviceListItem> deviceList;

        /// <summary>
        /// Creates the fragment with an empty arguments bundle; the pager adapter uses it for page
        /// 3.
        /// </summary>
        public static ConnectionFragment NewInstance()
        {
            Bundle b = new Bundle();
            var fragment = new ConnectionFragment { Arguments = b };
            return fragment;
        }

        /// <summary>
        /// Drops the adapter and the click handler so that OnStart rebuilds the list from the
        /// current devices and attaches one ItemClick handler again. Without the unsubscribe, each
        /// restart would add another handler and a single tap would open several dialogs.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            deviceListAdapter = null;
            lv.Adapter = null;
            lv.ItemClick -= OnListViewClick;
        }

        /// <summary>
        /// Chooses between three cases from the tapped item and the currently connected device. If
        /// it is the same device, disconnect is offered; if another device is connected, reconnect
        /// is offered; if nothing is connected, connect is offered.
        /// </summary>
        void OnListViewClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            DeviceListItem listItem = deviceListAdapter.GetItem(e.Position) as DeviceListItem;
            PrimesDevice selectedDevice = GetMainActivity().GetConnection().GetConnectedDevice();

            // Devices are matched by Address, not by reference; with no connected device
            // sameDevice stays false.
            bool sameDevice = false;
            if (selectedDevice != null)
            {
                if (listItem.Device.Address.Equals(selectedDevice.Address))
                {
                    sameDevice = true;
                }else{
                    sameDevice = false;
                }
            }
         
            using (AlertDialog.Builder builder = new AlertDialog.Builder(GetMainActivity()))
            {
                builder.SetTitle(Activity.GetString(Resource.String.themeEntityChooseDialogTitle));
                builder.SetMessage(sameDevice ? Activity.GetString(Resource.String.themeEntityChooseDialogDisconnect) : selectedDevice != null ? Activity.GetString(Resource.String.themeEntityChooseDialogReconnect)  : Activity.GetString(Resource.String.themeEntityChooseDialogConnect) );
                builder.SetIconAttribute(Android.Resource.Attribute.AlertDialogIcon);
                // Yes first disconnects any connected device, then connects the tapped one unless
                // it is that same device. Tapping the connected device therefore only disconnects,
                // while tapping another device swaps to it.
                builder.SetPositiveButton(Android.Resource.String.Yes, (senderAlert, args) =>
                {
                    //disconnect
                    if (selectedDevice != null)
                    {
                        selectedDevice.ConnectionStatus = DataTypeMapping.ConnectionStatus_NotConnected;
                        GetMainActivity().GetConnection().CloseConnection(true);
                        EnableView(deviceSettingsLayout, false);
                        GetMainActivity().UpdateConnection(false, 1);
                    }

                    //connect
                    if (selectedDevice == null || !listItem.Device.Address.Equals(selectedDevice.Address))
                    {
                        // The progress dialog cannot be cancelled by the user and stays open until
                        // UpdateEEPROM or an error callback dismisses it.
                        mProgressDlg.Show();
                        GetMainActivity().GetConnection().Connect(listItem.Device);
                        GetMainActivity().UpdateConnection(false, 2);
                    }
                });
                builder.SetNegativeButton("Cancel", (senderAlert, args) =>
                {
                });
                builder.Create().Show();
            }
        }



        /// <summary>
        /// Rebuilds the adapter only when OnStop has cleared it or it was never built; lv is
        /// assigned in OnCreateView, so the view must exist by now.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            if (deviceListAdapter == null)
            {
                deviceList = new List<DeviceListItem>();
                foreach (PrimesDevice device in GetMainActivity().GetConnection().Devices)
                {
                    deviceList.Add(new DeviceListItem()
                    {
                        Device = device
                    });
                }
                deviceListAdapter = new DeviceListAdapter(Activity, deviceList);
                lv.Adapter = deviceListAdapter;
            }
            // Subscribed here and removed in OnStop, so each start and stop pair keeps exactly one
            // handler.
            lv.ItemClick += OnListViewClick;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Looks up and wires every control, builds the progress dialog, then fills the list and,
        /// if a device is already connected, its settings.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.frag_connection, container, false);

            lv = view.FindViewById<ListView>(Resource.Id.listView); 
            lv.Clickable = true;

            scanButton = view.FindViewById<ToggleButton>(Resource.Id.scanButton);
            // Checking the toggle starts the device search in the main activity; unchecking it
            // stops the search.
            scanButton.CheckedChange += (object sender, Android.Widget.CompoundButton.CheckedChangeEventArgs e) =>
            {
                if (e.IsChecked)
                {
                    GetMainActivity().SearchForDevices();
                }
                else
                {
                    GetMainActivity().StopSearchingForDevices();
                }
            };

            sendUserparameterButton = view.FindViewById<Button>(Resource.Id.sendUserparameter);
            sendUserparameterButton.SetOnClickListener(this);

            deviceSettingsLayout = view.FindViewById<LinearLayout>(Resource.Id.deviceSettingsLayout);
            // Settings stay hidden until SetupSettings finds a device with status Connected.
            EnableView(deviceSettingsLayout, false);

            enableBacklightCheckBox = view.FindViewById<CheckBox>(Resource.Id.enableBacklight);
            enableBacklightCheckBox.SetOnClickListener(this);

            enableInterlockCheckBox = view.FindViewById<CheckBox>(Resource.Id.enableInterlock);
            enableInterlockCheckBox.SetOnClickListener(this);

            autoActivateCheckBox = view.FindViewById<CheckBox>(Resource.Id.autoActivate);
            autoActivateCheckBox.SetOnClickListener(this);

            enableLightCheckBox = view.FindViewById<CheckBox>(Resource.Id.enableLight);
            enableLightCheckBox.SetOnClickListener(this);

            timePowerOffSpinner = view.FindViewById<Spinner>(Resource.Id.timePowerOffSpinner);
            // The spinner entries come from the powerOffValue resource; OnItemSelected turns their
            // positions into minutes.
            var adapter = ArrayAdapter.CreateFromResource(
                    Activity, Resource.Array.powerOffValue, Android.Resource.Layout.SimpleSpinnerItem);

            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            timePowerOffSpinner.Adapter = adapter;
            timePowerOffSpinner.OnItemSelectedListener = this;

            timeLightOffEditText = view.FindViewById<EditText>(Resource.Id.timeLightOff);
            // Accepts the value on the IME Done action or on an Enter key press; only the key-down
            // event counts, so one press is not handled twice.
            timeLightOffEditText.EditorAction += (object sender, TextView.EditorActionEventArgs e) =>
            {
                TextView textView = sender as TextView;
                if (e.ActionId == Android.Views.InputMethods.ImeAction.Done ||
                    e.Event != null &&
                    e.Event.KeyCode == Keycode.Enter &&
                    e.Event.Action == Android.Views.KeyEventActions.Down)
                {
                    //on entered value
                    int result = 0;
                    // The field shows three times the stored value, so the input is divided by 3
                    // with integer division. Entering 10 stores 3, which SetupSettings later shows
                    // as 9, and -5 stores -1. Non-numeric text is ignored, the event stays
                    // unhandled and the keyboard stays open.
                    if (int.TryParse(textView.Text, out result))
                    {
                        GetMainActivity().GetUserParameter().SetTimeLightOff(result / 3);
                        Helpers.hideKeyboard(textView);
                        e.Handled = true;
                    }
                }
            };

            // Built once per view creation and reused for every connect attempt.
            AlertDialog.Builder progressBuilder = new AlertDialog.Builder(GetMainActivity());
            progressBuilder.SetCancelable(false);
            View progressView = inflater.Inflate(Resource.Layout.layout_progress_dialog, container, false);
            progressBuilder.SetView(progressView);
            mProgressDlg = progressBuilder.Create();

            // With no connected device this also hides the settings panel, and SetupSettings then
            // leaves it hidden.
            UpdateConnectionList();
            SetupSettings();
            return view;
        }

        /// <summary>
        /// Shows the given layout and hides scanButton when enable is true, and the reverse when it
        /// is false, so scanning is offered only while no settings panel is shown.
        /// </summary>
        private void EnableView(ViewGroup layout, bool enable)
        {
            scanButton.Visibility = enable ? ViewStates.Gone : ViewStates.Visible;
            layout.Visibility = enable ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Checkbox clicks flip the stored user parameter instead of reading the checkbox. The
        /// stored value must match the box, which SetupSettings ensures when it fills the controls.
        /// </summary>
        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.enableBacklight:
                    GetMainActivity().GetUserParameter().SetEnableBacklight(!GetMainActivity().GetUserParameter().GetEnableBacklight());
                    break;
                case Resource.Id.enableInterlock:
                    GetMainActivity().GetUserParameter().SetEnableInterlock(!GetMainActivity().GetUserParameter().GetEnableInterlock());
                    break;
                case Resource.Id.autoActivate:
                    GetMainActivity().GetUserParameter().SetAutoActivate(!GetMainActivity().GetUserParameter().GetAutoActivate());
                    break;
                case Resource.Id.enableLight:
                    GetMainActivity().GetUserParameter().SetEnableLight(!GetMainActivity().GetUserParameter().GetEnableLight());
                    break;
                case Resource.Id.sendUserparameter:
                    // Frames are built and sent only when a device is connected; otherwise nothing
                    // is transmitted.
                    if(GetMainActivity().GetConnection() != null && GetMainActivity().GetConnection().GetConnectedDevice() != null){
                      
                        //write eepromkey
                        byte[] txbufEEpromKey = new byte[6];

                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes(DataTypeMapping.UnlockEEpromFrame)), 0, txbufEEpromKey, 0, 2);
                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes(DataTypeMapping.EEpromKey)), 0, txbufEEpromKey, 2, 4);
                      
                        //write userparameter
                        byte[] txbufEEpromUserParameter = new byte[10];

                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes(DataTypeMapping.UserParameterFrame)), 0, txbufEEpromUserParameter, 0, 2);

                        // Each enabled flag passes its position to BaseConnection.SetBit: 0 for
                        // backlight, 1 for interlock, 2 for auto-activate and 3 for light.
                        // Disabled flags leave bitField unchanged.
                        int bitField = 0;
                        bitField = GetMainActivity().GetUserParameter().GetEnableBacklight() ? BaseConnection.SetBit(bitField, 0) : bitField;
                        bitField = GetMainActivity().GetUserParameter().GetEnableInterlock() ? BaseConnection.SetBit(bitField, 1) : bitField;
                        bitField = GetMainActivity().GetUserParameter().GetAutoActivate() ? BaseConnection.SetBit(bitField, 2) : bitField;
                        bitField = GetMainActivity().GetUserParameter().GetEnableLight() ? BaseConnection.SetBit(bitField, 3) : bitField;

                        //bitfield
                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes((ushort)bitField)), 0, txbufEEpromUserParameter, 2, 2);
                        //timePowerOff
                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes((ushort)GetMainActivity().GetUserParameter().GetTimePowerOff())), 0, txbufEEpromUserParameter, 4, 2);
                        //timeLightOff
                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes((ushort)GetMainActivity().GetUserParameter().GetTimeLightOff())), 0, txbufEEpromUserParameter, 6, 2);
                        //LCD_Contrast
                        Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes((ushort)GetMainActivity().GetUserParameter().GetLCDContrast())), 0, txbufEEpromUserParameter, 8, 2);

                        // Both frames go in one Send call with the key frame first.
                        GetMainActivity().GetConnection().Send(new List<byte[]>() { txbufEEpromKey, txbufEEpromUserParameter }, DataTypeMapping.Send_EEPROM);
                    }
                    if (GetMainActivity() != null)
                    {
                        GetMainActivity().GetHandler().Post(new Java.Lang.Runnable(() =>
                        {
                            sendUserparameterButton.Visibility = ViewStates.Visible;
                        }));
                    }
                    sendUserparameterButton.Visibility = ViewStates.Visible;
                    break;
            }
        }

        /// <summary>
        /// The work is posted to the activity's handler so that the list and button changes run on
        /// that handler's thread. Unchecking scanButton fires its CheckedChange handler, which
        /// calls StopSearchingForDevices.
        /// </summary>
        public override void UpdateConnection(bool completedSearching, int deviceStatus)
        {
            if (GetMainActivity() != null && GetMainActivity().GetHandler() != null)
            {
                GetMainActivity().GetHandler().Post(new Java.Lang.Runnable(() =>
                {
                    UpdateConnectionList();

                    if (completedSearching)
                    {
                        scanButton.Checked = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Builds the adapter on first use and afterwards refills the same list and adapter from
        /// the connection's Devices. It hides the settings whenever no device is connected, but
        /// never shows them; only SetupSettings does.
        /// </summary>
        private void UpdateConnectionList()
        {
            if (GetMainActivity() != null)
            {
                if (GetMainActivity().GetConnection() != null)
                {
                    if (deviceListAdapter == null)
                    {
                        deviceList = new List<DeviceListItem>();

                        foreach (PrimesDevice device in GetMainActivity().GetConnection().Devices)
                        {
                            deviceList.Add(new DeviceListItem()
                            {
                                Device = device
                            });
                        }
                        deviceListAdapter = new DeviceListAdapter(Activity, deviceList);
                        lv.Adapter = deviceListAdapter;
                    }else{
                        deviceList.Clear();

                        foreach (PrimesDevice device in GetMainActivity().GetConnection().Devices)
                        {
                            deviceList.Add(new DeviceListItem()
                            {
                                Device = device
                            });
                        }

                        // The adapter is cleared and given the refreshed items, then notified so
                        // the ListView redraws its rows.
                        deviceListAdapter.Clear();
                        deviceListAdapter.AddAll(deviceList);
                        deviceListAdapter.NotifyDataSetChanged();
                    }
                  
                    if (GetMainActivity().GetConnection().GetConnectedDevice() == null)
                    {
                        EnableView(deviceSettingsLayout, false);
                    }
                }else{
                    EnableView(deviceSettingsLayout, false);

                    if(deviceListAdapter != null){
                        deviceListAdapter.NotifyDataSetChanged();
                    }
                }
            }
        }

        public override void UpdateMeasurement(PMMMeasurement measurement, bool measurementFinished)
        {
            //nothing to do
        }

        public override void UpdateStatus(bool[] status)
        {
            //nothing to do
        }

        /// <summary>
        /// Closes the connecting progress dialog on any reported error. It is called directly
        /// rather than through the handler.
        /// </summary>
        public override void UpdateFragmentsWithError(int error)
        {
            mProgressDlg.Dismiss();
        }

        /// <summary>
        /// Receiving EEPROM data is what marks the connected device as Connected, and only then
        /// does SetupSettings fill and show the settings. The progress dialog is dismissed even
        /// when no device is connected any more.
        /// </summary>
        public override void UpdateEEPROM()
        {
            if(GetMainActivity() != null && GetMainActivity().GetHandler() != null) {
                GetMainActivity().GetHandler().Post(new Java.Lang.Runnable(() =>
                {
                    if (GetMainActivity() != null)
                    {
                     
                        PrimesDevice device = GetMainActivity().GetConnection().GetConnectedDevice();
                        if (device != null)
                        {
                            device.ConnectionStatus = DataTypeMapping.ConnectionStatus_Connected;
                            SetupSettings();
                        }
                      
                        mProgressDlg.Dismiss();
                    }
                }));
            }
        }

        /// <summary>
        /// Does nothing unless the connected device's status is Connected, so the settings stay
        /// hidden between Connect and the first UpdateEEPROM.
        /// </summary>
        private void SetupSettings()
        {
            if (GetMainActivity() != null)
            {
                PrimesDevice device = GetMainActivity().GetConnection().GetConnectedDevice();
                if (device != null && device.ConnectionStatus == DataTypeMapping.ConnectionStatus_Connected)
                {
                    enableBacklightCheckBox.Checked = GetMainActivity().GetUserParameter().GetEnableBacklight();
                    enableInterlockCheckBox.Checked = GetMainActivity().GetUserParameter().GetEnableInterlock();
                    autoActivateCheckBox.Checked = GetMainActivity().GetUserParameter().GetAutoActivate();
                    enableLightCheckBox.Checked = GetMainActivity().GetUserParameter().GetEnableLight();

                    int timePowerOff = GetMainActivity().GetUserParameter().GetTimePowerOff();
                    //Power off time [min]
                    if (timePowerOff <= 2)
                    {
                        timePowerOffSpinner.SetSelection(0);
                    }else if(timePowerOff <= 4){
                        timePowerOffSpinner.SetSelection(1);
                    }else if(timePowerOff <= 10){
                        timePowerOffSpinner.SetSelection(2);
                    }else if(timePowerOff <= 30){
                        timePowerOffSpinner.SetSelection(3);
                    }else if(timePowerOff <= 60){
                        timePowerOffSpinner.SetSelection(4);
                    }else if(timePowerOff <= 120){
                        timePowerOffSpinner.SetSelection(5);
                    }

                    int timeLightOff = GetMainActivity().GetUserParameter().GetTimeLightOff();
                    // Shown as three times the stored value, the inverse of the division in the
                    // EditorAction handler.
                    timeLightOffEditText.Text = (timeLightOff * 3).ToString();

                    EnableView(deviceSettingsLayout, true);

                }
            }
        }

        /// <summary>
        /// Positions 0-5 map to 2, 4, 10, 30, 60 and 120, the same values SetupSettings uses as
        /// thresholds, so this order must match the entries of powerOffValue. Other positions
        /// change nothing.
        /// </summary>
        public void OnItemSelected(AdapterView parent, View view, int position, long id)
        {
            if (parent.Id == Resource.Id.timePowerOffSpinner)
            {
                if(position == 0){
                    GetMainActivity().GetUserParameter().SetTimePowerOff(2);
                }else if(position == 1){
                    GetMainActivity().GetUserParameter().SetTimePowerOff(4);
                }else if(position == 2){
                    GetMainActivity().GetUserParameter().SetTimePowerOff(10);
                }else if(position == 3){
                    GetMainActivity().GetUserParameter().SetTimePowerOff(30);
                }else if(position == 4){
                    GetMainActivity().GetUserParameter().SetTimePowerOff(60);
                }else if(position == 5){
                    GetMainActivity().GetUserParameter().SetTimePowerOff(120);
                }
            }
        }

        public void OnNothingSelected(AdapterView parent)
        {
            //nothing to do
        }
    }
}
