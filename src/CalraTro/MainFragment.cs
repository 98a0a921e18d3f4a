/*
 * A fragment that shows a device's live readings: a thermometer gauge, ten capacity bars,
 * temperature, battery and capacity text, and, after a measurement finishes, the summary values.
 * UpdateMeasurement turns each measurement into warning flags and colours the temperature panel
 * green or red. It calls MainActivity.SetStatus only when the flags differ from the previous call.
 * UpdateConnection clears the readings when the device goes away, and the history button sends a
 * three-byte command through the activity's connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;

using QuaveNo;

using Java.Text;

using Math = Java.Lang.Math;

namespace CalraTro
{
	public class MainFragment : MISADEXBaseFragment, View.IOnClickListener
	{
		#region Properties

		/// <summary>
		/// Java DecimalFormat patterns: "#" gives a whole number with half-even rounding (12.6
		/// becomes "13"), "0.0" gives one decimal and "0.000" gives three. Separators follow the
		/// default locale.
		/// </summary>
		private DecimalFormat m_formater = new DecimalFormat("#");
        private DecimalFormat m_formaterPower = new DecimalFormat("0.0");
		private DecimalFormat m_formaterTemperature = new DecimalFormat("0.000");

		private TextView measurementTextView = null;

        private TextView energyTextView, batteryTextView, temperatureTextView, temperatureUnitTextView, capacityTextView;
        private TextView corrAveragePowerTextView, peakPowerTextView, corrBurstTimeTextView, burstTimeTextView, numberOfPulsesTextView;

		private LinearLayout temperatureLayout = null;

		private Button historyButton = null;

		private Thermometer thermometer = null;

		private List<View> capacityLevels = new List<View>();
		private Color lineColor, lineColorBright;

		private Drawable greenBackground, redBackground;

		/// <summary>
		/// Starts all false, so a first call whose flags are also all false does not call
		/// SetStatus.
		/// </summary>
		private bool[] previousStatus = new bool[DataTypeMapping.StatusMessage_Count];

		/// <summary>
		/// True only when the UI culture name is exactly "en-us"; it switches the temperature
		/// display to Fahrenheit.
		/// </summary>
		private bool _isUS;
		#endregion Properties

		#region Methods

		public static MainFragment NewInstance()
		{
			var args = new Bundle();
			var fragment = new MainFragment { Arguments = args };

			return fragment;
		}

		public override bool UserVisibleHint
		{
			get
			{
				return base.UserVisibleHint;
			}

			set
			{
				base.UserVisibleHint = value;
				// When the page becomes visible after its view exists, the summary fields are
				// refreshed from the activity's current measurement.
				if (value == true && this.View != null)
				{
					PMMMeasurement measurement = null;
					if (GetMainActivity() != null)
					{
						measurement = GetMainActivity().GetMeasurement();
					}
					SetMeasurementValues(measurement);
				}
			}
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.main, container, false);

			measurementTextView = view.FindViewById<TextView>(Resource.Id.measurementTextView);

			batteryTextView = view.FindViewById<TextView>(Resource.Id.batteryTextView);
			temperatureUnitTextView = view.FindViewById<TextView>(Resource.Id.temperatureUnitTextView);

		    _isUS = CultureInfo.CurrentUICulture.Name.ToLower().Equals("en-us");
			temperatureUnitTextView.Text = _isUS ? " in °F" : " in °C";
			temperatureTextView = view.FindViewById<TextView>(Resource.Id.temperatureTextView);
			capacityTextView = view.FindViewById<TextView>(Resource.Id.capacityTextView);
            energyTextView = view.FindViewById<TextView>(Resource.Id.measuredEnergyTextView);
			corrAveragePowerTextView = view.FindViewById<TextView>(Resource.Id.corrAveragePowerTextView);
			peakPowerTextView = view.FindViewById<TextView>(Resource.Id.peakPowerTextView);
			corrBurstTimeTextView = view.FindViewById<TextView>(Resource.Id.corrBurstTimeTextView);
			burstTimeTextView = view.FindViewById<TextView>(Resource.Id.burstTimeTextView);
			numberOfPulsesTextView = view.FindViewById<TextView>(Resource.Id.numberOfPulsesTextView);

			historyButton = view.FindViewById<Button>(Resource.Id.buttonHistory);
			historyButton.SetOnClickListener(this);

			// The history button is enabled only when a connected device exists at the moment the
			// view is built.
			if (GetMainActivity() != null && GetMainActivity().GetConnection() != null && GetMainActivity().GetConnection().GetConnectedDevice() != null)
			{
				historyButton.Enabled = true;
			}
			else
			{
				historyButton.Enabled = false;
			}

			temperatureLayout = view.FindViewById<LinearLayout>(Resource.Id.temperatureLayout);

			thermometer = view.FindViewById<Thermometer>(Resource.Id.gaugeThermometer);
			// The gauge covers 0 to 100, and UpdateMeasurement feeds it the Celsius value even
			// when the text shows Fahrenheit.
			thermometer.SetRange(0, 100);
			thermometer.SetValue(0);

			// A view made anew replaces the bars of the previous one.
			capacityLevels.Clear();
            capacityLevels.Add(view.FindViewById(Resource.Id.capLevel1));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel2));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel3));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel4));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel5));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel6));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel7));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel8));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel9));
			capacityLevels.Add(view.FindViewById(Resource.Id.capLevel10));

			lineColor = new Color(ContextCompat.GetColor(Context, Resource.Color.capacity_line));
			lineColorBright = new Color(ContextCompat.GetColor(Context, Resource.Color.capacity_line_bright));

			DecimalFormatSymbols decimalSeparator = new DecimalFormatSymbols();
			decimalSeparator.DecimalSeparator = '.';

			// Both drawables are fetched once, so UpdateMeasurement can compare the panel
			// background by reference.
			greenBackground = ContextCompat.GetDrawable(Activity, Resource.Drawable.recphased);
			redBackground = ContextCompat.GetDrawable(Activity, Resource.Drawable.mainlayout_framewarning);

			return view;
		}

		public void OnClick(View v)
		{
			if (v.Id == Resource.Id.buttonHistory)
			{
				if (GetMainActivity().GetConnection() != null && GetMainActivity().GetConnection().GetConnectedDevice() != null)
				{
					// Three bytes: the first two bytes of CommandFrame after
					// ConverterTools.RevertBytes, then the option byte from
					// ConverterTools.setBit(0, 4). The message is sent with the Send_History type.
					var sendData = new byte[3];
					Array.Copy(ConverterTools.RevertBytes(BitConverter.GetBytes(DataTypeMapping.CommandFrame)), 0, sendData, 0, 2);
					byte option = 0;
					option = ConverterTools.setBit(option, 4);
					sendData[2] = option;

					GetMainActivity().GetConnection().Send(sendData, DataTypeMapping.Send_History);
				}
			}
		}

		public override void UpdateConnection(bool completedSearching, int deviceStatus)
		{
			if (GetMainActivity() != null)
			{
				// A positive deviceStatus of 1 disables history and clears the readings, and any
				// other positive value enables history. Zero or a negative value shows the idle
				// text.
				if (deviceStatus > 0)
				{
					if (deviceStatus == 1)
					{
						historyButton.Enabled = false;
						capacityTextView.Text = "---";
						temperatureTextView.Text = "---";
						batteryTextView.Text = "---";
						thermometer.SetValue(0);
						for (int i = 0; i < capacityLevels.Count; ++i)
						{
							capacityLevels[i].SetBackgroundColor(lineColor);
						}
					}
					else
					{
						historyButton.Enabled = true;
					}
				}
				else
				{
					measurementTextView.Text = GetString(Resource.String.measure_not_found);
					if (GetMainActivity().GetMeasurement() == null)
					{
						// Readings are cleared only when there is neither a measurement nor a
						// connected device, so the last values stay on screen otherwise.
						if (GetMainActivity().GetConnection() == null || GetMainActivity().GetConnection().GetConnectedDevice() == null)
						{
							capacityTextView.Text = "---";
							temperatureTextView.Text = "---";
							batteryTextView.Text = "---";
							thermometer.SetValue(0);
							for (int i = 0; i < capacityLevels.Count; ++i)
							{
								capacityLevels[i].SetBackgroundColor(lineColor);
							}
						}
					}
				}
			}
		}

		private void SetMeasurementValues(PMMMeasurement measurement)
		{
			// A null measurement leaves every field unchanged. Each summary value is written as a
			// whole number.
			if (measurement != null)
			{
				double power = measurement.Values[DataTypeMapping.MeasuredPowerIndex];
				string value;
				if (power < 100)
				{
					value = m_formaterPower.Format(power) + " " + DataTypeMapping.Variables[DataTypeMapping.MeasuredPowerIndex].Unit;
				}
				else
				{
					value = m_formater.Format(power) + " " + DataTypeMapping.Variables[DataTypeMapping.MeasuredPowerIndex].Unit;
				}

				value = m_formater.Format(measurement.Values[DataTypeMapping.PeakPowerIndex]);
				peakPowerTextView.Text = value;

				value = m_formater.Format(measurement.Values[DataTypeMapping.MeasuredEnergyIndex]);
			    energyTextView.Text = value;

			    value = m_formater.Format(measurement.Values[DataTypeMapping.CorrBurstTimeIndex]);
				corrBurstTimeTextView.Text = value;

				value = m_formater.Format(measurement.Values[DataTypeMapping.CorrAveragePowerIndex]);
				corrAveragePowerTextView.Text = value;

				value = m_formater.Format(measurement.Values[DataTypeMapping.BurstTimeIndex]);
				burstTimeTextView.Text = value;

				value = m_formater.Format(measurement.Values[DataTypeMapping.NumberOfPulsesIndex]);
				numberOfPulsesTextView.Text = value;
			}
		}

		public override void UpdateMeasurement(PMMMeasurement measurement, bool measurementFinished)
		{
			if (GetMainActivity() != null)
			{
				bool allOk = true;
				bool[] status = new bool[DataTypeMapping.StatusMessage_Count];

				// History measurements skip the live gauge, the bars and the warning checks, so
				// all their flags stay false.
				if (measurement != null && measurement.Values != null && !measurement.IsHistory)
				{
					thermometer.SetValue((float)measurement.Values[DataTypeMapping.AbsorberTemperatureIndex]);

					double capacity = measurement.Values[DataTypeMapping.RemainingCapacityIndex];
					var maxCapacity = GetMainActivity().GetDeviceCapacityMaximum();

					// Integer division rounds the maximum up to a whole thousand. For example,
					// 3500 becomes 3000 and, with the remainder 500, becomes 4000; 3000 stays
					// 3000.
					var maxCapacityTransform = (maxCapacity / 1000) * 1000;
					maxCapacityTransform = maxCapacity - maxCapacityTransform > 0 ? maxCapacityTransform + 1000 : maxCapacityTransform;

					// Truncates the fraction of ten bars. A capacity of 2100 out of 4000 gives
					// 5.25, so five bars light; a capacity above the maximum gives more than 10,
					// which lights all bars.
					int capacityCount = (int)((capacity / maxCapacityTransform) * 10);

					for (int i = 0; i < 10; ++i)
					{
						if (i < capacityCount)
						{
							capacityLevels[i].SetBackgroundColor(lineColorBright);
						}
						else
						{
							capacityLevels[i].SetBackgroundColor(lineColor);
						}
					}

				    double celsius = measurement.Values[DataTypeMapping.AbsorberTemperatureIndex];
					// Converts to Fahrenheit when _isUS is true; 25 °C shows as "77.000".
					string value = m_formaterTemperature.Format(_isUS ? (celsius * 9 / 5.0) + 32 : celsius);
					temperatureTextView.Text = value;

					value = m_formater.Format(measurement.Values[DataTypeMapping.BatteryIndex]) + " " + DataTypeMapping.Variables[DataTypeMapping.BatteryIndex].Unit;
					batteryTextView.Text = value;

					value = m_formater.Format(measurement.Values[DataTypeMapping.RemainingCapacityIndex]) + " " + DataTypeMapping.Variables[DataTypeMapping.RemainingCapacityIndex].Unit;
					capacityTextView.Text = value;

					if (measurementFinished)
					{
						measurementTextView.Text = GetString(Resource.String.measure_finished);

						// Shows the finished text for 5000 ms, then reverts to the idle text on
						// this thread's looper. The text is read now, as the fragment may be
						// detached by then.
						string notFound = GetString(Resource.String.measure_not_found);
						new Handler().PostDelayed(new Java.Lang.Runnable(() =>
						{
							measurementTextView.Text = notFound;
						}), 5000);
					}
					else
					{
						// The temperature limit is checked only while the device's status reports
						// a running measurement.
						bool running = ConverterTools.getBit(measurement.Status, DataTypeMapping.MeasurementRunning) == 1;
						if (running)
						{
							measurementTextView.Text = GetString(Resource.String.measure_running);

							if (measurement.Values[DataTypeMapping.AbsorberTemperatureIndex] > DataTypeMapping.MaximumTemperature)
							{
								status[DataTypeMapping.StatusMessage_AbsorberTemperature] = true;
								allOk = false;
							}
						}
					}

					// Power times corrected burst time divided by 1000. For example, 2000 and 500
					// give 1000, and a remaining capacity below that sets the capacity flag.
					double calculatedEnergy = (measurement.Values[DataTypeMapping.MeasuredPowerIndex] * measurement.Values[DataTypeMapping.CorrBurstTimeIndex]) / 1000.0;
					if (measurement.Values[DataTypeMapping.RemainingCapacityIndex] < calculatedEnergy)
					{
						status[DataTypeMapping.StatusMessage_CapacityLevel] = true;
						allOk = false;
					}
				}

				if (measurementFinished)
				{
					// This runs for history measurements too, filling the summary fields and
					// checking the minimum energy.
					SetMeasurementValues(measurement);
					if (measurement != null && measurement.Values[DataTypeMapping.MeasuredEnergyIndex] < DataTypeMapping.MinimumEnergy)
					{
						status[DataTypeMapping.StatusMessage_MinimumMeasuredEnergyMessage] = true;
						allOk = false;
					}
				}

				bool updateStatus = false;
				// Looks for any flag that differs from the previous call; only a change triggers
				// SetStatus below.
				for (int i = 0; i < DataTypeMapping.StatusMessage_Count; i++)
				{
					if (previousStatus[i] != status[i])
					{
						updateStatus = true;
						break;
					}
				}

				// The new array replaces the old one, so the next call compares against this
				// measurement's flags.
				previousStatus = status;

				if (allOk)
				{
					// Comparing by reference avoids setting the same drawable again. The layout's
					// own initial background matches neither drawable, so the first call always
					// sets one.
					if (temperatureLayout.Background != greenBackground)
					{
						temperatureLayout.Background = greenBackground;
					}
				}
				else
				{
					if (temperatureLayout.Background != redBackground)
					{
						temperatureLayout.Background = redBackground;
					}
				}

				if (updateStatus)
				{
					// Sends the flags, with the icon shown whenever any flag is set.
					GetMainActivity().SetStatus(status, !allOk);
				}
			}
		}

		public override void UpdateStatus(bool[] status)
		{

		}

		public override void UpdateEEPROM()
		{

		}

		public override void UpdateFragmentsWithError(int error)
		{

		}

		#endregion Methods
	}
}
