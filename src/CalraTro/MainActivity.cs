/*
 * An Android activity that hosts a tabbed ViewPager of fragments and passes most of its work to a
 * RetainedFragment stored in the fragment manager under the tag "data". Connection, measurement,
 * device details and set points live in that fragment, and the public getters forward to it,
 * returning fixed defaults while it is absent. Fragments that attach while dataFragment is still
 * null wait in a weak-reference queue, which OnCreate hands over once the data fragment exists.
 * OnStart and OnStop pair up the Bluetooth receiver registration, the Handler's lifetime and the
 * warning dialog's visibility. OnPause and OnResume toggle the data fragment's paused flag.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Text;
using Android.Views;
using Android.Widget;

using QuaveNo;

using AlertDialog = Android.App.AlertDialog;
using Math = System.Math;

namespace CalraTro
{
	[Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher", Theme = "@style/MyAppTheme", MainLauncher = true, WindowSoftInputMode = SoftInput.AdjustPan, ScreenOrientation = ScreenOrientation.Sensor)]
	public class MainActivity : AppCompatActivity, ISetPointListUpdateListener
	{
		#region Properties

		/// <summary>
		/// Request codes for the permission dialog. OnCreate asks only for fine location, but all
		/// three codes lead to the same branch in OnRequestPermissionsResult.
		/// </summary>
		private const int PERMISSION_REQUEST_COARSE_LOCATION = 1;
		private const int PERMISSION_REQUEST_FINE_LOCATION = 2;
		private const int PERMISSION_REQUEST_BACKGROUND_LOCATION = 3;

		/// <summary>
		/// Created in OnStart and set to null in OnStop, so GetHandler and SetStatus have a handler
		/// only between those two calls.
		/// </summary>
		private Handler mHandler;

		private RetainedFragment dataFragment;

		/// <summary>
		/// Holds fragments that attach while dataFragment is null. The weak references do not keep
		/// those fragments alive, and OnCreate moves the entries into the data fragment and then
		/// empties the list.
		/// </summary>
		private List<WeakReference<MISADEXBaseFragment>> fragmentReferenceList = new List<WeakReference<MISADEXBaseFragment>>();

		/// <summary>
		/// The warning dialog currently in use, or null. Every read and write of it goes through
		/// alertDialogLock.
		/// </summary>
		private AlertDialog m_alertDialog;
		private object alertDialogLock = new object();

		private ImageView statusImg;
		/// <summary>
		/// Index 0 is the normal status icon and index 1 the warning icon, as chosen by SetStatus.
		/// </summary>
		private int[] imageResId = new int[2] { Resource.Drawable.greencircle, Resource.Drawable.redcircle };

		#endregion Properties

		#region Methods

		public Handler GetHandler()
		{
			return mHandler;
		}

		public void UpdateConnection(bool completedSearching, int deviceStatus)
		{
			if (dataFragment != null)
			{
				dataFragment.UpdateConnection(completedSearching, deviceStatus);
			}
		}

        /// <summary>
        /// This and the following getters return null, "" or 0 when there is no data fragment, so
        /// callers must handle those values.
        /// </summary>
        public BaseConnection GetConnection()
		{
			if (dataFragment == null)
			{
				return null;
			}

			return dataFragment.GetConnection();
		}

		public UserParameter GetUserParameter()
		{
			if (dataFragment == null)
			{
				return null;
			}

			return dataFragment.GetUserParameter();
		}

		public PMMMeasurement GetMeasurement()
		{
			if (dataFragment == null)
			{
				return null;
			}

			return dataFragment.GetMeasurement();
		}

		public string GetDeviceName()
		{
			if (dataFragment == null)
			{
				return "";
			}

			return dataFragment.GetDeviceName();
		}

		public string GetSoftwareVersion()
		{
			if (dataFragment == null)
			{
				return "";
			}

			return dataFragment.GetSoftwareVersion();
		}

		public int GetFirmwareRelease()
		{
			if (dataFragment == null)
			{
				return 0;
			}

			return dataFragment.GetFirmwareRelease();
		}

		public int GetFirmwareIndex()
		{
			if (dataFragment == null)
			{
				return 0;
			}

			return dataFragment.GetFirmwareIndex();
		}

		public int GetDeviceType()
		{
			if (dataFragment == null)
			{
				return 0;
			}

			return dataFragment.GetDeviceType();
		}

		public long GetSerialNumber()
		{
			if (dataFragment == null)
			{
				return 0;
			}

			return dataFragment.GetSerialNumber();
		}

		/// <summary>
		/// Falls back to 3000 without a data fragment. MainFragment rounds this maximum up to a
		/// whole thousand to scale its ten capacity bars, and 3000 stays 3000.
		/// </summary>
		public int GetDeviceCapacityMaximum()
		{
			if (dataFragment == null)
			{
				return 3000;
			}

			return dataFragment.GetDeviceCapacityMaximum();
		}

		/// <summary>
		/// Builds a new dialog and replaces the stored reference, then shows it. Pressing OK
		/// dismisses the dialog and clears the field, so OnStart will not show it again.
		/// </summary>
		public void ShowConnectionWarning()
		{
			lock (alertDialogLock)
			{
				m_alertDialog = new AlertDialog.Builder(this).Create();
				m_alertDialog.SetTitle(Resource.String.app_name);
				m_alertDialog.SetMessage(GetString(Resource.String.availability_offline_warning));
				m_alertDialog.SetIconAttribute(Android.Resource.Attribute.AlertDialogIcon);
				m_alertDialog.SetButton("OK", delegate (object senderAlert, DialogClickEventArgs args)
				{
					try
					{
						m_alertDialog?.Dismiss();
					}
					catch
					{

					}
					finally
					{
						m_alertDialog = null;
					}
				});
			}

			lock (alertDialogLock)
			{
				m_alertDialog?.Show();
			}
		}

		public void HideConnectionWarning()
		{
			// Dismiss errors are swallowed, and the finally block clears the field in every case,
			// so a later Show never reaches a dialog that was already hidden.
			lock (alertDialogLock)
			{
				if (m_alertDialog != null)
				{
					try
					{
						m_alertDialog?.Dismiss();
					}
					catch
					{

					}
					finally
					{
						m_alertDialog = null;
					}
				}
			}
		}

		/// <summary>
		/// A set-point edit makes every registered fragment refresh through UpdateFragments(null,
		/// true). Any exception is swallowed so that it does not leave the listener callback.
		/// </summary>
		public void OnSetPointChange(SetPointModel model)
		{
			try
			{
				if (dataFragment != null)
				{
					dataFragment.UpdateFragments(null, true);
				}
			}
			catch
			{

			}
		}

		public void OnSetPointSelection(SetPointModel model)
		{
			SetSelectedSetPoint(model);
		}

		public override void OnAttachFragment(Android.Support.V4.App.Fragment fragment)
		{
			// Only MISADEXBaseFragment instances are tracked; other fragments are ignored.
			if (fragment is MISADEXBaseFragment)
			{
				if (dataFragment != null)
				{
					dataFragment.AddFragment(new WeakReference<MISADEXBaseFragment>((MISADEXBaseFragment)fragment));
				}
				else
				{
				    // The fragment is attaching before OnCreate has set dataFragment, so it is
				    // queued until the handover below.
				    fragmentReferenceList.Add(new WeakReference<MISADEXBaseFragment>((MISADEXBaseFragment)fragment));
				}
			}
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

            var fm = SupportFragmentManager;
			// Reuses the "data" fragment if the fragment manager still has one, so its connection
			// and measurement state carry over to this activity instance.
			dataFragment = fm.FindFragmentByTag("data") as RetainedFragment;

			if (dataFragment == null)
			{
				// Instantiate the fragment
				dataFragment = new RetainedFragment();

				// Commit only schedules the transaction, while Initialize runs at once on the new
				// instance, before the transaction is applied.
				fm.BeginTransaction().Add(dataFragment, "data").Commit();

				dataFragment.Initialize();
			}

			// Drops references to fragments of an earlier activity instance before the fragments
			// queued by this instance are added.
			dataFragment.ClearFragmentReferences();
			foreach (WeakReference<MISADEXBaseFragment> wr in fragmentReferenceList)
			{
				dataFragment.AddFragment(wr);
			}
			fragmentReferenceList.Clear();

			// Overrides the manifest's Sensor orientation on phones, which are locked to portrait;
			// tablets keep following the sensor.
			if (Helpers.isTablet(BaseContext))
			{
				RequestedOrientation = ScreenOrientation.Sensor;
			}
			else
			{
				RequestedOrientation = ScreenOrientation.Portrait;
			}

		    Window.AddFlags(WindowManagerFlags.KeepScreenOn);
			SetContentView(Resource.Layout.activity_main);

			// Opens the ViewPager on page index 3.
			SetupViewPager(3);

			//Ensure the app has access to fine location, required to see Bluetooth radios nearby
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M && CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
			{
				RequestPermissions(new[]
								   {
									   Android.Manifest.Permission.AccessFineLocation
								   }, PERMISSION_REQUEST_FINE_LOCATION);
			}
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			switch (requestCode)
			{
				case PERMISSION_REQUEST_COARSE_LOCATION:
				case PERMISSION_REQUEST_FINE_LOCATION:
				case PERMISSION_REQUEST_BACKGROUND_LOCATION:
					{
						bool isGranted = false;

						// One granted entry is enough. A null or empty array, as when the request
						// is cancelled, counts as denied and shows the warning.
						if (grantResults != null && grantResults.Length > 0)
						{
							foreach (Permission res in grantResults)
							{
								if (res == Permission.Granted)
								{
									isGranted = true;
									break;
								}
							}
						}

						if (!isGranted)
						{
							AlertDialog.Builder builder = new AlertDialog.Builder(this);
							builder.SetTitle("Functionality limited");
							builder.SetMessage("Since location access has not been granted, this app will not be able to discover devices.");
							builder.SetPositiveButton(Android.Resource.String.Ok, delegate
							{
							});
							builder.SetOnDismissListener(new MyDismissListener());
							builder.Show();
						}
						break;
					}
			}
		}

		private void SetupViewPager(int startPage)
		{
			var viewPager = (ViewPager) FindViewById(Resource.Id.viewpager);

            var adapter = new MISADEXFragmentPagerAdapter(SupportFragmentManager, this);
			viewPager.Adapter = adapter;

            var tabLayout = (TabLayout) FindViewById(Resource.Id.tabLayout);
			tabLayout.SetupWithViewPager(viewPager);

			viewPager.AddOnPageChangeListener(new TabLayout.TabLayoutOnPageChangeListener(tabLayout));

			// Selecting a tab moves the pager, and the page-change listener above moves the tab
			// when the user swipes, which keeps the two in sync.
			tabLayout.TabSelected += delegate (object sender, TabLayout.TabSelectedEventArgs e)
			{
				var tab = e.Tab;

				viewPager.SetCurrentItem(tab.Position, true);
			};

			tabLayout.TabUnselected += delegate (object sender, TabLayout.TabUnselectedEventArgs e)
			{
			    // Hides the keyboard of the focused view when the user leaves a tab.
			    Helpers.hideKeyboard(CurrentFocus);
			};

            // The tab strip is the first child of the TabLayout; without it, custom tab views and
            // statusImg are not set up.
            if (tabLayout.GetChildAt(0) is ViewGroup tabStrip)
            {
                for (int i = 0; i < tabLayout.TabCount; i++)
                {
                    tabLayout.GetTabAt(i).SetCustomView(adapter.GetTabView(i, tabStrip));
                }

                // The fifth tab view holds the status icon. If it is missing, statusImg stays null
                // and SetStatus skips the icon.
                if (tabStrip.GetChildAt(4) is ViewGroup statusButton)
                {
                    statusImg = statusButton.FindViewById<ImageView>(Resource.Id.statusImage);
                }
            }

            viewPager.PageMargin = 12;
            // Keeps up to four pages on each side of the current one alive, so their fragments
            // keep their views while off screen.
            viewPager.OffscreenPageLimit = 4;
			viewPager.CurrentItem = startPage;
		}

		protected override void OnStart()
		{
			base.OnStart();

			if (dataFragment != null)
			{
				dataFragment.SetIsPaused(false);

				// The handler is bound to the looper of the thread running OnStart, and SetStatus
				// posts its icon updates there.
				mHandler = new Handler();
			    if (dataFragment.GetConnection() != null)
			    {
				    // Registers for discovery start, found devices, discovery end and ACL
				    // disconnect, but only when a connection object exists.
				    var filter = new IntentFilter(BluetoothAdapter.ActionDiscoveryStarted);
					filter.AddAction(BluetoothDevice.ActionFound);
					filter.AddAction(BluetoothAdapter.ActionDiscoveryFinished);
					filter.AddAction(BluetoothDevice.ActionAclDisconnected);

				    RegisterReceiver(dataFragment.GetReceiver(), filter);
			    }
			}

			lock (alertDialogLock)
			{
				// Shows again a warning that OnStop hid.
				m_alertDialog?.Show();
			}
		}

		protected override void OnStop()
		{
			base.OnStop();

			// Uses the same condition as OnStart, so the receiver is unregistered only in the case
			// where it was registered.
			if (dataFragment?.GetConnection() != null)
			{
				UnregisterReceiver(dataFragment.GetReceiver());
			}

			lock (alertDialogLock)
			{
				// Hides the warning while stopped and keeps it, so it can still be closed.
				m_alertDialog?.Dismiss();
			}

			mHandler = null;
		}

		protected override void OnPause()
		{
			base.OnPause();

			if (dataFragment != null)
			{
				dataFragment.SetIsPaused(true);
			}
		}

	    protected override void OnResume()
	    {
		    base.OnResume();
		    dataFragment?.SetIsPaused(false);
	    }

	    public void ClearMeasurements()
		{
			dataFragment?.ClearMeasurements();
		}

		public void SetStatus(bool[] status, bool showStatusIcon)
		{
			// Runs the icon change through the handler. Showing the icon selects the warning frame
			// and imageResId[1]; otherwise the plain status background and imageResId[0] are used.
			GetHandler().Post(new Java.Lang.Runnable(() => {
				if (statusImg != null)
				{
					if (showStatusIcon)
					{
						statusImg.Background = Android.Support.V4.Content.ContextCompat.GetDrawable(this, Resource.Drawable.mainlayout_framewarning);
						statusImg.SetImageResource(imageResId[1]);
					}
					else
					{
						statusImg.Background = Android.Support.V4.Content.ContextCompat.GetDrawable(this, Resource.Drawable.status);
						statusImg.SetImageResource(imageResId[0]);
					}
				}
			}));

			if (dataFragment != null && status != null)
			{
				// A null status array updates only the icon and skips the fragment broadcast.
				dataFragment.UpdateFragmentsWithStatus(status);
			}
		}

		public void AddSetPoint(PMMMeasurement measurement)
		{
			dataFragment?.AddSetPoint(measurement);
		}

		public void RemoveSetPoint()
		{
			dataFragment?.RemoveSetPoint();
		}

		public List<SetPointModel> GetSetPoints()
		{
			return dataFragment?.GetSetPoints();
		}

		private void SetSelectedSetPoint(SetPointModel model)
		{
			dataFragment?.SetSelectedSetPoint(model);
		}

		public SetPointModel GetSelectedSetPoint()
		{
			return dataFragment?.GetSelectedSetPoint();
		}

		public void SearchForDevices()
		{
			dataFragment?.SearchForDevices();
		}

		public void StopSearchingForDevices()
		{
			dataFragment?.StopSearchingForDevices();
		}

        /// <summary>
        /// Inflates the menu resource and returns true so the options menu is shown.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
			base.OnCreateOptionsMenu(menu);

			MenuInflater.Inflate(Resource.Menu.menu, menu);

			return true;
        }

        #endregion Methods

        #region Nested Types

        public class MyDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
		{
			public void OnDismiss(IDialogInterface dialog)
			{
			}
		}

		#endregion Nested Types
	}
}
