using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using QuaveNo;

namespace CalraTro
{
    /// <summary>
    /// Keeps connection, device info, user parameters and set point list across activity
    /// recreation; all frame handling and fragment fan-out goes through here.
    /// </summary>
    public class RetainedFragment : Android.Support.V4.App.Fragment
    {
		/// <summary>
		/// Guards the set point list, the selected set point and the EEPROM and measurement state
		/// shared between the frame callback and UI calls.
		/// </summary>
		private Object m_lockObject = new Object();
        private bool m_hasMeasurementFinished;
		private PMMMeasurement activeMeasurement;
		/// <summary>
		/// Starts signalled so the first UpdateFragments call does not wait; each posted UI update
		/// sets it again when it finishes.
		/// </summary>
		private ManualResetEvent m_resetEvent = new ManualResetEvent(true);
		private List<WeakReference<MISADEXBaseFragment>> fragmentReferenceList = new List<WeakReference<MISADEXBaseFragment>>();

		private String m_deviceName = "";
		private String m_softwareVersion = "1.0.4";
		private long m_serialNumber = 0;
		private int m_capacityMaximum = 3000;
		private int m_firmwareRelease = 0;
		private int m_firmwareIndex = 0;
		private int m_deviceType = -1;
        private UserParameter mUserParameter = new UserParameter();

		private List<SetPointModel> setPointModelItems;
		private SetPointModel selectedSetPoint;

		private bool m_isPaused = false;

		private BaseConnection connection;
		private BroadcastReceiver mReceiver;

		/**
         * Before starting the app, the fragment checks if bluetooth is enabled
         * If bluetooth is disabled, an intent will be send, which tells the user to enable bluetooth
         */
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Retaining the instance keeps the connection and receiver alive when the activity is
			// recreated, for example on rotation.
			RetainInstance = true;
            mReceiver = new PrimesBroadcastReceiver(this);

			setPointModelItems = new List<SetPointModel>();
			connection = new BluetoothConnection();
			connection.SetUpdateFunction(MyUpdateFunction);

            // The enable check runs off the calling thread; if Bluetooth is off the user is asked
            // to switch it on, with request code 2748.
            Thread thread_enableConnection = new Thread(() =>
            {
				if (connection != null && !connection.IsEnabled())
					{
						var enableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
						StartActivityForResult(enableIntent, 2748);
					}
			});
			thread_enableConnection.IsBackground = true;
			thread_enableConnection.Start();
		}

		/**
         * This method is called at frame receive from device
         * It can be an EepromFrame, a MeasurementFrame or an ErrorFrame so this method distinguishes these cases
         */
		public void MyUpdateFunction(PMMFrame frame)
        {
				try
				{
				if (frame != null)
				{
						// The first two bytes of every frame are a big-endian type word, so they
						// are reversed before BitConverter reads them.
						UInt16 type = BitConverter.ToUInt16(ConverterTools.RevertBytes(frame.Data, 0, 2), 0);

						// The EEPROM frame is only processed while the connection is not yet
						// initialized, so settings are read once per connection.
						if (type == DataTypeMapping.EEpromDataFrame && frame.Data[2] == 1)
						{
							lock(m_lockObject)
							{
								try
								{
										BaseConnection connection = GetConnection();
										if (connection != null && connection.IsInitialized == false)
										{
												HandleEEPROM(frame);
												foreach (var referenceObject in fragmentReferenceList)
												{
													MISADEXBaseFragment fragment = null;
													if (referenceObject.TryGetTarget(out fragment))
													{
														fragment.UpdateEEPROM();
													}
												}
												// Set only after all fragments were told about the
												// EEPROM, so later EEPROM frames are ignored until
												// the connection is initialized again.
												connection.IsInitialized = true;
										}
								}
								catch (Exception) { }
							}
						}
						else if (type == DataTypeMapping.ErrorFrame)
						{
					}
					else
					{
						PMMMeasurement measurement = new PMMMeasurement();
						// Frames are parsed differently from firmware release 4 on, so
						// HandleEEPROM must have run before measurement frames are read correctly.
						measurement.handleFrame(frame, m_firmwareRelease >= 4);
						bool isFinishedMeasurement = (ConverterTools.getBit(measurement.Status, DataTypeMapping.MeasurementFinished) == 1);

						// A finished status is acted on only on its first frame; repeated finished
						// frames are ignored until a frame without the flag clears
						// m_hasMeasurementFinished.
						if (isFinishedMeasurement == true && m_hasMeasurementFinished == false)
						{
							lock(m_lockObject)
							{
								try
								{
									m_hasMeasurementFinished = true;
									activeMeasurement = measurement;

									HandleFinishedMeasurement(measurement);
									UpdateFragments(measurement, true);
								}
								catch (Exception) { }
							}
							// A finished frame ends handling here, so it is never treated as
							// history or as a live reading.
							return;
						}
						else if (isFinishedMeasurement == false)
						{
							m_hasMeasurementFinished = false;
						}

						if (measurement.IsHistory == true)
						{
							lock(m_lockObject)
							{
								try
								{
									RemoveAllSetPoints();
									if (measurement.Values != null)
									{
										int count = measurement.Values.Length;
										int index = 0;
										// History holds at most 30 set points of 8 values each, so
										// at most 240 values are read. For example 100 values give
										// set points at 0, 8, …, 96.
										int top = 30*8;
										top = top < count ? top : count;

										// The loop reads i to i + 7, so the value count must be a
										// multiple of 8 or the last set point runs past the array
										// and the catch drops the rest.
										for (int i = index; i < top; i += 8)
										{
											PMMMeasurement setPointMeasurement = new PMMMeasurement();
											setPointMeasurement.Values = new double[DataTypeMapping.NumberOfParameter];
											setPointMeasurement.Values[DataTypeMapping.MeasuredPowerIndex] = measurement.Values[i];
											setPointMeasurement.Values[DataTypeMapping.PeakPowerIndex] = measurement.Values[i + 1];
											setPointMeasurement.Values[DataTypeMapping.MeasuredEnergyIndex] = measurement.Values[i + 2];
											setPointMeasurement.Values[DataTypeMapping.CorrBurstTimeIndex] = measurement.Values[i + 3];
											setPointMeasurement.Values[DataTypeMapping.CorrAveragePowerIndex] = measurement.Values[i + 4];
											setPointMeasurement.Values[DataTypeMapping.AveragePowerIndex] = measurement.Values[i + 5];
											setPointMeasurement.Values[DataTypeMapping.NumberOfPulsesIndex] = measurement.Values[i + 6];
											setPointMeasurement.Values[DataTypeMapping.BurstTimeIndex] = measurement.Values[i + 7];
											HandleFinishedMeasurement(setPointMeasurement);
										}

										UpdateFragments(null, true);
									}
								}
								catch (Exception) { }
							}
						}
						else
						{
							lock(m_lockObject)
							{
								try
								{
									// The largest remaining capacity seen becomes the maximum,
									// which only rises from 3000 until the next EEPROM frame
									// resets it.
									int capacity = (int)measurement.Values[DataTypeMapping.RemainingCapacityIndex];
									m_capacityMaximum = capacity > m_capacityMaximum ? capacity : m_capacityMaximum;
									UpdateFragments(measurement, false);
								}
								catch (Exception) { }
							}
						}
					}
				}
				else
				{
					// A null frame signals a lost link: fragments get error 1 and a new device
					// search starts.
					lock(m_lockObject)
					{
						try
						{
							UpdateFragmentsWithError(1);
							SearchForDevices();
						}
						catch (Exception) { }
					}
				}
			}
			catch (Exception) { }
		}

		/**
         * Returns the connection
         */
		public BaseConnection GetConnection()
		{
			return connection;
		}

		/**
         * Fragment removed, remove the updateFunction and close running connections
         */
		public override void OnDestroy()
		{
			base.OnDestroy();
			if (connection != null)
			{
				connection.SetUpdateFunction(null);
				if (connection.IsDiscovering())
				{
					connection.CancelDiscovery();
				}
				connection.CloseConnection(true);
				connection = null;
			}
		}

		/**
         * Add a fragment to the list
         * This list defines all fragments which must be updated after a frame is received
         * @param fragmentReference Fragment which should be updated
         */
		public void AddFragment(WeakReference<MISADEXBaseFragment> fragmentReference)
		{
			lock(m_lockObject)
			{
				try
				{
					fragmentReferenceList.Add(fragmentReference);
				}
				catch (Exception) { }
			}
		}

		/**
         * Clears all references to fragments
         */
		public void ClearFragmentReferences()
		{
			lock(m_lockObject)
			{
				fragmentReferenceList.Clear();
			}
		}

		/**
         * Clears all references to fragments and releases the lock for fragment update
         */
		public void Initialize()
		{
			fragmentReferenceList.Clear();
			m_resetEvent.Set();
		}

		/**
         * Updates all fragments for the new connection state
         * @param completedSearching True, if a device is found and this method is called the first time
         * @param deviceStatus device status, only set, if a reconnect is necessary
         */
		public void UpdateConnection(bool completedSearching, int deviceStatus)
		{
			foreach (var referenceObject in fragmentReferenceList)
			{
				MISADEXBaseFragment fragment = null;
				if (referenceObject.TryGetTarget(out fragment))
				{
					fragment.UpdateConnection(completedSearching, deviceStatus);
				}
			}
		}

		/**
         * Calls the method UpdateFragmentsWithError in all references to fragments
         * @param error Number, which defines the error which occurred
         */
		private void UpdateFragmentsWithError(int error)
		{
            foreach (var referenceObject in fragmentReferenceList)
			{
				MISADEXBaseFragment fragment = null;
				if (referenceObject.TryGetTarget(out fragment))
				{
					fragment.UpdateFragmentsWithError(error);
				}
			}
		}

		/**
         * Updates all active measurement depending fragments
         * @param measurement Measurement values
         * @param measurementFinished Defines, if the measurement is still active or has finished
         */
		public void UpdateFragments(PMMMeasurement measurement, bool measurementFinished)
		{
			// A finished measurement waits up to 3000 ms for the previous UI update to finish; a
			// live reading waits 1 ms and is dropped if one is still running.
			int waitTime = measurementFinished ? 3000 : 1;
			// WaitOne on a ManualResetEvent does not reset it, so it is reset when an update is
			// posted and the next caller waits for that one. The UI thread posts without waiting,
			// as the update it would wait for runs on it.
			if (Looper.MyLooper() == Looper.MainLooper || m_resetEvent.WaitOne(waitTime))
			{
				MainActivity mainActivity = Activity as MainActivity;
				if (mainActivity != null && mainActivity.GetHandler() != null)
				{
					m_resetEvent.Reset();
					mainActivity.GetHandler().Post(new Java.Lang.Runnable(delegate ()
				   {
					   try
					   {
						   foreach (var referenceObject in fragmentReferenceList)
						   {
							   MISADEXBaseFragment fragment = null;
							   if (referenceObject.TryGetTarget(out fragment))
							   {
								   fragment.UpdateMeasurement(measurement, measurementFinished);
							   }
						   }
					   }
					   catch (Exception) { }
					   finally
					   {
						   // Always signals, even if a fragment throws, so later updates are not
						   // stuck waiting.
						   m_resetEvent.Set();
					   }
				   }));
				}
			}
		}

		/**
         * Calls the method UpdateStatus in all references to fragments
         * @param status Status of the device
         */
		public void UpdateFragmentsWithStatus(bool[] status)
		{
            foreach (var referenceObject in fragmentReferenceList)
			{
				MISADEXBaseFragment fragment = null;
				if (referenceObject.TryGetTarget(out fragment))
				{
					fragment.UpdateStatus(status);
				}
			}
		}

		/**
         * Clears all measurements
         * All set point values will be cleared and all measurement depending fragments will be updated
         */
		public void ClearMeasurements()
		{
			lock(m_lockObject)
			{
				try
				{
					setPointModelItems.Clear();
					UpdateFragments(null, true);
				}
				catch (Exception) { }
			}
		}

        /**
         * Handles a received eeprom frame and stores the received information internally
         * @param frame Received data frame
         */
		private void HandleEEPROM(PMMFrame frame)
		{
			int index = 3;
			// Fields start at offset 3, after the two-byte frame type and the flag byte checked in
			// MyUpdateFunction.
			UInt16 type = BitConverter.ToUInt16(ConverterTools.RevertBytes(frame.Data, index, 2), 0);
			int serialNumberIndex = index + 12;
			int userFlagsIndex = index + 34;
			int timePowerOffIndex = index + 36;
			int timeLightOffIndex = index + 38;
			int lcdContrastIndex = index + 40;
			int fwVersionIndex = index + 48;
			int fwIndexIndex = index + 49;
			int pmTypeIndex = index + 50;
			int nameIndex = index + 56;

			//SerialNumber: 
			Int32 serialNumber = BitConverter.ToInt32(ConverterTools.RevertBytes(frame.Data, serialNumberIndex, 4), 0);
			// The masking keeps the serial number as the unsigned 32-bit value. For example raw
			// bytes FF FF FF FE give 4294967294, not -2.
			m_serialNumber = serialNumber & 0xFFFFFFFFL;
			//Capacity Maximum:
			Int32 capacityMax = BitConverter.ToInt32(ConverterTools.RevertBytes(frame.Data, index + 72, 4), 0);
			// Both capacities are read and divided by 1000 but not stored; m_capacityMaximum is
			// reset to 3000 below instead.
			double capacityM = (capacityMax & 0xFFFFFFFFL) / (1000.0);
			//Capacity Remaining:
			Int32 capacityAct = BitConverter.ToInt32(ConverterTools.RevertBytes(frame.Data, index + 76, 4), 0);
			double capacityA = (capacityAct & 0xFFFFFFFFL) / (1000.0);

			// Multi-byte settings are big-endian: the high byte comes first.
			int userFlags = ((frame.Data[userFlagsIndex] << 8) | frame.Data[userFlagsIndex + 1]);
			mUserParameter.SetEnableBacklight(ConverterTools.getBit(userFlags, 0) == 1);
			mUserParameter.SetEnableInterlock(ConverterTools.getBit(userFlags, 1) == 1);
			mUserParameter.SetAutoActivate(ConverterTools.getBit(userFlags, 2) == 1);
			mUserParameter.SetEnableLight(ConverterTools.getBit(userFlags, 3) == 1);
			mUserParameter.SetTimePowerOff((frame.Data[timePowerOffIndex] << 8) | frame.Data[timePowerOffIndex + 1]);
			mUserParameter.SetTimeLightOff((frame.Data[timeLightOffIndex] << 8) | frame.Data[timeLightOffIndex + 1]);
			mUserParameter.SetLCDContrast((frame.Data[lcdContrastIndex] << 8) | frame.Data[lcdContrastIndex + 1]);

			//FirmwareRelease:
			m_firmwareRelease = frame.Data[fwVersionIndex];
			//FirmwareIndex:
			m_firmwareIndex = frame.Data[fwIndexIndex];
			//PM Type:
			m_deviceType = frame.Data[pmTypeIndex];
			m_deviceName = "";
			// The name is always 8 single-byte characters, trailing padding included, with no
			// terminator check.
			for (int i = 0; i < 8; i++)
			{
				m_deviceName += (char)frame.Data[nameIndex + i];
			}
			m_capacityMaximum = 3000;
		}

		/**
         * Handles a received measurement value and inserts, updates or removes corresponding set point values
         * @param measurement Received actual measured values
         */
		private void HandleFinishedMeasurement(PMMMeasurement measurement)
		{
			lock(m_lockObject)
			{
				try
				{
					List<SetPointModel> setPointModelItems = this.setPointModelItems;

					int selectedIndex = -1;
					// When a set point is selected, the measurement overwrites it and the
					// selection moves on to the next row; after the last row nothing stays
					// selected.
					if (selectedSetPoint != null && setPointModelItems.Count > 0)
					{
						selectedIndex = setPointModelItems.IndexOf(selectedSetPoint);
						setPointModelItems[selectedIndex].IsSelected = false;

						if (selectedIndex < setPointModelItems.Count - 1)
						{
							SetPointModel model = setPointModelItems[selectedIndex + 1];
							SetSelectedSetPoint(model);
							selectedSetPoint.IsSelected = true;
						}
						else
						{
							SetSelectedSetPoint(null);
						}
					}

					if (selectedIndex >= 0)
					{
						double power = measurement.Values[DataTypeMapping.MeasuredPowerIndex];
						double burstTime = measurement.Values[DataTypeMapping.CorrBurstTimeIndex];
						// A row counts as enabled only if power or burst time is positive.
						int enabled = power <= 0 && burstTime <= 0 ? 0 : 1;

						setPointModelItems[selectedIndex].Power = power;
						setPointModelItems[selectedIndex].CorrBurstTime = burstTime;
						setPointModelItems[selectedIndex].Energy = measurement.Values[DataTypeMapping.MeasuredEnergyIndex];
						setPointModelItems[selectedIndex].IsEnabled = enabled;
					}
					else
					{
						// With no selection, the measurement becomes a new row.
						AddSetPoint(measurement);
					}
				}
				catch (Exception) { }
			}
		}

        /**
         * Adds a set point value
         * @param measurement Received measurement values, which should be added to the list
         */
		public void AddSetPoint(PMMMeasurement measurement)
		{
			lock(m_lockObject)
			{
				try
				{
					int enabled = 0;
					// A new row goes right after the selected one. If the selection is the last
					// row, it is appended at the end.
					if (setPointModelItems.Count > 0 && selectedSetPoint != null)
					{
						int index = setPointModelItems.IndexOf(selectedSetPoint) + 1;
						if (index < setPointModelItems.Count)
						{
							setPointModelItems.Insert(index, new SetPointModel(measurement) { IsEnabled = enabled });
						}
						else
						{
							setPointModelItems.Add(new SetPointModel(measurement) { IsEnabled = enabled });
						}
					}
					else
					{
						setPointModelItems.Add(new SetPointModel(measurement) { IsEnabled = enabled });
					}
				}
				catch (Exception) { }
			}
		}

		/**
         * Removes a selected set point value
         */
		public void RemoveSetPoint()
		{
			lock(m_lockObject)
			{
				try
				{
					if (setPointModelItems.Count > 0)
					{
						if (selectedSetPoint != null)
						{
							int selectedIndex = setPointModelItems.IndexOf(selectedSetPoint);
							// The next row is chosen before removal because RemoveAt shifts the
							// list and would change the index.
							SetSelectedSetPoint(null);
							if (selectedIndex < setPointModelItems.Count - 1)
							{
								SetSelectedSetPoint(setPointModelItems[selectedIndex + 1]);
							}
							setPointModelItems.RemoveAt(selectedIndex);
						}
						else
						{
							// With no selection the last row is removed; an empty list is left as
							// it is.
							int lastIndex = setPointModelItems.Count - 1;
							setPointModelItems.RemoveAt(lastIndex);
						}
					}
					UpdateFragments(null, true);
				}
				catch (Exception) { }
			}
		}

		/**
         * Removes all set point values
         */
		public void RemoveAllSetPoints()
		{
			lock(m_lockObject)
			{
				try
				{
					setPointModelItems.Clear();
					SetSelectedSetPoint(null);
				}
				catch (Exception) { }
			}
		}

		/**
         * Returns a list of all set point values as a list of set point models
         * @return List of set point models
         */
		public List<SetPointModel> GetSetPoints()
		{
			// Returns the live list, which the adapter shares; it is changed under m_lockObject,
			// so callers on other threads read it without a lock.
			return setPointModelItems;
		}

		/**
         * Selects a set point model as a reference of actual measured values
         * @param model Selected set point model
         */
		public void SetSelectedSetPoint(SetPointModel model)
		{
			// Only one model carries IsSelected at a time: the old one is cleared before the new
			// one is marked.
			if (selectedSetPoint != null)
			{
				selectedSetPoint.IsSelected = false;
			}
			selectedSetPoint = model;
			if (selectedSetPoint != null)
			{
				selectedSetPoint.IsSelected = true;
			}
		}

		/**
         * Returns the selected set point model
         * @return Selected set point model
         */
		public SetPointModel GetSelectedSetPoint()
		{
			return selectedSetPoint;
		}

		/**
         * Searches for new devices and updates the connection fragments
         * @see StopSearchingForDevices
         */
		public void SearchForDevices()
		{
			// Runs before the null check below, so a null connection throws here.
			connection.ClearDevices();
			UpdateConnection(false, 0);
			if (connection != null && !connection.IsDiscovering())
			{
				connection.StartDiscovery();
			}
		}

		/**
         * Stops searching for new devices
         */
		public void StopSearchingForDevices()
		{
			if (connection != null && connection.IsDiscovering())
			{
				connection.CancelDiscovery();
			}
		}

		/**
         * This method is set to paused
         * Stops device search too
         * @param paused True, if fragment sets to paused
         */
		public void SetIsPaused(bool paused)
		{
			m_isPaused = paused;
			if (m_isPaused)
			{
				if (connection != null && connection.IsDiscovering())
				{
					connection.CancelDiscovery();
				}
			}
		}

		/**
         * Returns the flag, if this method set to paused
         * @return True if this method set to paused
         */
		public bool GetIsPaused()
		{
			return m_isPaused;
		}

		/**
         * Returns the device name
         * @return Device name
         */
		public String GetDeviceName()
		{
			return m_deviceName;
		}

		/**
         * Returns the software version
         * @return Software version
         */
		public String GetSoftwareVersion()
		{
			return m_softwareVersion;
		}

		/**
         * Returns the firmware release
         * @return Firmware release
         */
		public int GetFirmwareRelease()
		{
			return m_firmwareRelease;
		}

		/**
         * Returns the firmware index
         * @return Firmware index
         */
		public int GetFirmwareIndex()
		{
			return m_firmwareIndex;
		}

		/**
         * Returns the device type
         * @return Device type
         */
		public int GetDeviceType()
		{
			return m_deviceType;
		}

		/**
         * Returns the device serial number
         * @return Device serial number
         */
		public long GetSerialNumber()
		{
			return m_serialNumber;
		}

		/**
         * Returns the maximum capacity value
         * @return Maximum capacity value
         */
		public int GetDeviceCapacityMaximum()
		{
			return m_capacityMaximum;
		}

		/**
         * Returns the broadcast receiver, who notifies this fragment
         * This method is called in the main activity,
         * after connection to another service to prevent a duplicated object error
         * @return Broadcast receiver
         */
		public BroadcastReceiver GetReceiver()
		{
			return mReceiver;
		}

		/**
         * Returns the user parameter object
         * @return User parameter object
         */
		public UserParameter GetUserParameter()
        {
            return mUserParameter;
        }

		/**
         * Returns the actual measurement object
         * @return Actual measurement object
         */
		public PMMMeasurement GetMeasurement()
        {
            return activeMeasurement;
        }

        /**
         * The broadcast receiver interface waits for notifications
         * from the connection object and changes the behaviour of the fragment
         */
        public class PrimesBroadcastReceiver : BroadcastReceiver
        {
            private RetainedFragment m_dataFragment;

            public PrimesBroadcastReceiver(RetainedFragment dataFragment)
            {
                m_dataFragment = dataFragment;
            }

            /// <summary>
            /// Holds devices found in the current discovery so repeated ActionFound broadcasts for
            /// one device are handled only once; it is cleared when discovery starts.
            /// </summary>
            List<BluetoothDevice> foundDevices = new List<BluetoothDevice>();

            /**
             * This method is called, if a notification is received
             * @param context The context of the app
             * @param intent The intent object which calls the method
             */
            public override void OnReceive(Context context, Intent intent)
            {
                // While paused, every broadcast is ignored, including disconnects.
                if (m_dataFragment.m_isPaused == false)
                {
					String action = intent.Action;

					if (action.Equals(BluetoothAdapter.ActionDiscoveryStarted))
					{
						foundDevices.Clear();
					}
					else if (action.Equals(BluetoothDevice.ActionFound))
					{
						var device = intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice;
						if (!foundDevices.Contains(device))
						{
							foundDevices.Add(device);

							PrimesBlueToothDevice primesDevice = new PrimesBlueToothDevice(device);

							m_dataFragment.GetConnection().AddDevice(primesDevice);

							// Connects automatically only if nothing is connected and the found
							// address matches the address stored on the connection.
							if (m_dataFragment.GetConnection().GetConnectedDevice() == null
								&& m_dataFragment.GetConnection().Address.Equals(device.Address))
							{
								m_dataFragment.GetConnection().Connect(primesDevice);
								var mainActivity = m_dataFragment.Activity as MainActivity;
								if (mainActivity != null)
								{
									mainActivity.HideConnectionWarning();
								}
							}

							m_dataFragment.UpdateConnection(false, 0);
						}
					}
					else if (action.Equals(BluetoothAdapter.ActionDiscoveryFinished))
					{
						m_dataFragment.UpdateConnection(true, 0);
					}
					else if (action.Equals(BluetoothDevice.ActionAclDisconnected))
					{
						var device = intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice;
						var blueToothDevice = m_dataFragment.GetConnection().GetConnectedDevice() as PrimesBlueToothDevice;

						// Reacts only to drops of the connected device that were not clean
						// disconnects, so a user-initiated close does not trigger a search.
						if (blueToothDevice != null && blueToothDevice.Device.Address.Equals(device.Address) == true
							&& m_dataFragment.GetConnection().WasCleanDisconnect() == false)
						{
							var mainActivity = m_dataFragment.Activity as MainActivity;
							if (mainActivity != null)
							{
								mainActivity.ShowConnectionWarning();
							}

							m_dataFragment.GetConnection().CloseConnection(false);
							m_dataFragment.UpdateConnection(false, 0);

							// A new search starts only if closing left no device connected.
							if (m_dataFragment.GetConnection().GetConnectedDevice() == null)
							{
								m_dataFragment.SearchForDevices();
							}
						}
					}
					else
					{
						m_dataFragment.UpdateConnection(false, 0);
					}
				}
            }
        }
    }
}
