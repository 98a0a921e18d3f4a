// Stand-in for OxyPlot.Xamarin.Android's PlotView: holds a PlotModel and updates it through OxyPlot.Core.
using Android.Content;
using Android.Util;

namespace OxyPlot.Xamarin.Android
{
    /// <summary>
    /// View showing a plot model; InvalidatePlot updates the model and redraws the view.
    /// </summary>
    public class PlotView : global::Android.Views.View
    {
        public PlotView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public PlotModel Model { get; set; }

        public void InvalidatePlot(bool updateData = true)
        {
            if (Model != null)
            {
                ((IPlotModel)Model).Update(updateData);
            }
            Invalidate();
        }
    }
}
