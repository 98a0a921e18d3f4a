/*
 * Declares a callback type taking a PMMFrame and a listener interface reporting set-point changes
 * and selections as SetPointModel values.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace QuaveNo
{
    public delegate void UpdateFunction(PMMFrame frame);

    interface ISetPointListUpdateListener
    {
        void OnSetPointChange(SetPointModel model);
        void OnSetPointSelection(SetPointModel model);
    }
}
