using System;
using System.Collections.Generic;

using Android.OS;
using Android.Views;
using Android.Widget;

using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;

using QuaveNo;

namespace CalraTro
{
	/// <summary>
	/// Page plotting the power of the included set points against their row number, with the
	/// same points listed below the plot.
	/// </summary>
	public class GraphFragment : MISADEXBaseFragment
	{
		#region Properties

		private PlotView plotView = null;
		private ListView pointListView = null;

		private PlotModel plotModel = null;
		private LineSeries lineSeries = null;

		private EvaluationListAdapter evaluationListAdapter = null;

		/// <summary>
		/// The points shown; the list adapter shares this list.
		/// </summary>
		private List<DataPoint> points = new List<DataPoint>();

		#endregion Properties

		#region Methods

		public static GraphFragment NewInstance()
		{
			var args = new Bundle();
			var fragment = new GraphFragment { Arguments = args };

			return fragment;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.fragment_graph, container, false);

			plotView = view.FindViewById<PlotView>(Resource.Id.plotView);
			pointListView = view.FindViewById<ListView>(Resource.Id.pointListView);

			plotModel = new PlotModel();
			lineSeries = new LineSeries();
			plotModel.Series.Add(lineSeries);
			plotView.Model = plotModel;

			evaluationListAdapter = new EvaluationListAdapter(Activity, points);
			pointListView.Adapter = evaluationListAdapter;

			UpdatePoints();

			return view;
		}

		/// <summary>
		/// Rebuilds the points from the set points marked as included: X is the row number from 1,
		/// Y the power. Then refreshes the list and the plot.
		/// </summary>
		private void UpdatePoints()
		{
			if (plotView == null || GetMainActivity() == null)
			{
				return;
			}

			points.Clear();
			List<SetPointModel> setPoints = GetMainActivity().GetSetPoints();
			if (setPoints != null)
			{
				for (int i = 0; i < setPoints.Count; i++)
				{
					SetPointModel setPoint = setPoints[i];
					if (setPoint != null && setPoint.IsEnabled == 1)
					{
						points.Add(new DataPoint(i + 1, setPoint.Power));
					}
				}
			}

			evaluationListAdapter.NotifyDataSetChanged();

			lineSeries.Points.Clear();
			lineSeries.Points.AddRange(points);
			plotView.InvalidatePlot(true);
		}

		public override void UpdateMeasurement(PMMMeasurement measurement, bool measurementFinished)
		{
			UpdatePoints();
		}

		#endregion Methods
	}
}
