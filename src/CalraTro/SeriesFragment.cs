using System;
using System.Collections.Generic;

using Android.OS;
using Android.Views;
using Android.Widget;

using QuaveNo;

namespace CalraTro
{
	/// <summary>
	/// Page listing the set points, with buttons to add, remove and clear them.
	/// </summary>
	public class SeriesFragment : MISADEXBaseFragment, View.IOnClickListener
	{
		#region Properties

		private ListView setPointListView = null;
		private SetPointListAdapter setPointListAdapter = null;

		private Button addSetPointButton, removeSetPointButton, clearSetPointsButton;

		#endregion Properties

		#region Methods

		public static SeriesFragment newInstance()
		{
			var args = new Bundle();
			var fragment = new SeriesFragment { Arguments = args };

			return fragment;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.fragment_series, container, false);

			setPointListView = view.FindViewById<ListView>(Resource.Id.setPointListView);

			addSetPointButton = view.FindViewById<Button>(Resource.Id.addSetPointButton);
			addSetPointButton.SetOnClickListener(this);

			removeSetPointButton = view.FindViewById<Button>(Resource.Id.removeSetPointButton);
			removeSetPointButton.SetOnClickListener(this);

			clearSetPointsButton = view.FindViewById<Button>(Resource.Id.clearSetPointsButton);
			clearSetPointsButton.SetOnClickListener(this);

			RefreshList();

			return view;
		}

		public void OnClick(View v)
		{
			if (GetMainActivity() == null)
			{
				return;
			}

			if (v.Id == Resource.Id.addSetPointButton)
			{
				// Adds an empty set point; every page follows through OnSetPointChange, as for a
				// tick on the included box.
				var measurement = new PMMMeasurement();
				measurement.Values = new double[DataTypeMapping.NumberOfParameter];
				GetMainActivity().AddSetPoint(measurement);
				GetMainActivity().OnSetPointChange(null);
			}
			else if (v.Id == Resource.Id.removeSetPointButton)
			{
				// Removes the selected set point, or the last one; the list follows through
				// UpdateMeasurement.
				GetMainActivity().RemoveSetPoint();
			}
			else if (v.Id == Resource.Id.clearSetPointsButton)
			{
				GetMainActivity().ClearMeasurements();
			}
		}

		/// <summary>
		/// Binds the adapter to the main activity's live set point list once it exists, then
		/// redraws the rows.
		/// </summary>
		private void RefreshList()
		{
			if (setPointListView == null)
			{
				return;
			}

			if (setPointListAdapter == null)
			{
				List<SetPointModel> setPoints = GetMainActivity() != null ? GetMainActivity().GetSetPoints() : null;
				if (setPoints != null)
				{
					setPointListAdapter = new SetPointListAdapter(Activity, setPoints, GetMainActivity());
					setPointListView.Adapter = setPointListAdapter;
				}
			}
			else
			{
				setPointListAdapter.NotifyDataSetChanged();
			}
		}

		public override void UpdateMeasurement(PMMMeasurement measurement, bool measurementFinished)
		{
			RefreshList();
		}

		#endregion Methods
	}
}
