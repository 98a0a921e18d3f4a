using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using QuaveNo;

namespace CalraTro
{
    /// <summary>
    /// Page showing the active warning messages and the connected device's information.
    /// </summary>
    public class StatusFragment : MISADEXBaseFragment
    {
        /// <summary>
        /// One message view per status flag, indexed by the DataTypeMapping.StatusMessage_* constants.
        /// </summary>
        private TextView[] statusMessages = new TextView[DataTypeMapping.StatusMessage_Count];

        /// <summary>
        /// The last flags received, applied again when the view is created.
        /// </summary>
        private bool[] currentStatus = new bool[DataTypeMapping.StatusMessage_Count];

        private TextView deviceNameTextView;
        private TextView serialNumberTextView;
        private TextView firmwareReleaseTextView;
        private TextView firmwareIndexTextView;
        private TextView deviceTypeTextView;
        private TextView softwareVersionTextView;

        /// <summary>
        /// Built through a factory with an empty argument bundle so the pager can create it without
        /// constructor arguments.
        /// </summary>
        public static StatusFragment NewInstance()
        {
            Bundle b = new Bundle();
            var fragment = new StatusFragment { Arguments = b };
            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_status, container, false);

            statusMessages[DataTypeMapping.StatusMessage_EnergyLargerMaxCapacity] = view.FindViewById<TextView>(Resource.Id.energyLargerMaxCapacityMessage);
            statusMessages[DataTypeMapping.StatusMessage_CapacityLevel] = view.FindViewById<TextView>(Resource.Id.capacityLevelMessage);
            statusMessages[DataTypeMapping.StatusMessage_AbsorberTemperature] = view.FindViewById<TextView>(Resource.Id.absorberTemperatureMessage);
            statusMessages[DataTypeMapping.StatusMessage_MinimumMeasuredEnergyMessage] = view.FindViewById<TextView>(Resource.Id.minimumEnergyMessage);

            deviceNameTextView = view.FindViewById<TextView>(Resource.Id.deviceNameTextView);
            serialNumberTextView = view.FindViewById<TextView>(Resource.Id.serialNumberTextView);
            firmwareReleaseTextView = view.FindViewById<TextView>(Resource.Id.firmwareReleaseTextView);
            firmwareIndexTextView = view.FindViewById<TextView>(Resource.Id.firmwareIndexTextView);
            deviceTypeTextView = view.FindViewById<TextView>(Resource.Id.deviceTypeTextView);
            softwareVersionTextView = view.FindViewById<TextView>(Resource.Id.softwareVersionTextView);

            ShowStatus();
            SetDeviceInfo();
            return view;
        }

        /// <summary>
        /// Keeps the flags and shows each message only while its flag is set; runs on the UI thread.
        /// </summary>
        public override void UpdateStatus(bool[] status)
        {
            if (status == null)
            {
                return;
            }

            for (int i = 0; i < currentStatus.Length; i++)
            {
                currentStatus[i] = i < status.Length && status[i];
            }
            ShowStatus();
        }

        private void ShowStatus()
        {
            for (int i = 0; i < statusMessages.Length; i++)
            {
                if (statusMessages[i] != null)
                {
                    statusMessages[i].Visibility = currentStatus[i] ? ViewStates.Visible : ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Called off the UI thread once the device EEPROM was read, so the device information is
        /// filled in on the main activity handler.
        /// </summary>
        public override void UpdateEEPROM()
        {
            if (GetMainActivity() != null && GetMainActivity().GetHandler() != null)
            {
                GetMainActivity().GetHandler().Post(new Java.Lang.Runnable(() =>
                {
                    if (GetMainActivity() != null)
                    {
                        SetDeviceInfo();
                    }
                }));
            }
        }

        /// <summary>
        /// Copies the device information from the main activity into the text views.
        /// </summary>
        private void SetDeviceInfo()
        {
            if (GetMainActivity() == null || deviceNameTextView == null)
            {
                return;
            }

            deviceNameTextView.Text = GetMainActivity().GetDeviceName();
            serialNumberTextView.Text = GetMainActivity().GetSerialNumber().ToString();
            firmwareReleaseTextView.Text = GetMainActivity().GetFirmwareRelease().ToString();
            firmwareIndexTextView.Text = GetMainActivity().GetFirmwareIndex().ToString();
            deviceTypeTextView.Text = GetMainActivity().GetDeviceType().ToString();
            softwareVersionTextView.Text = GetMainActivity().GetSoftwareVersion();
        }
    }
}
