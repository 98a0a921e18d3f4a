/*
 * Lists data points as rows with two text columns, X and Y, read from a list kept by reference.
 * Rows are recycled by keeping a ViewHolder in each row's Tag, so a reused row only has its texts
 * replaced.
 */
using Android.Content;
using Java.Lang;
using Android.Views;
using Android.Widget;
using Android.App;
using System.Collections.Generic;
using OxyPlot;

namespace CalraTro 
{
    class EvaluationListAdapter : BaseAdapter<DataPoint>
    {

        List<DataPoint> modelItems;
        private LayoutInflater mInflater;

        public EvaluationListAdapter(Context context, List<DataPoint> resource)
        {
            modelItems = resource;
            // The context must be an Activity; any other Context fails this cast.
            mInflater = ((Activity)context).LayoutInflater;
        }

        public override DataPoint this[int position]
        {
            get
            {
                return modelItems[position];
            }
        }
    
        public override int Count
        {
            get
            {
                return modelItems.Count;
            }
        }

        public override long GetItemId(int position)
        {
            // Uses the position as the id, so ids shift when items are inserted or removed.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder;

            if (convertView == null)
            {
                convertView = mInflater.Inflate(Resource.Layout.list_item_count, parent, false);
                holder = new ViewHolder();

                holder.xColumn = (TextView)convertView.FindViewById(Resource.Id.xColumn);
                holder.yColumn = (TextView)convertView.FindViewById(Resource.Id.yColumn);

                convertView.Tag = holder;
            }
            else
            {
                holder = convertView.Tag as ViewHolder;
            }

            DataPoint item = modelItems[position];
            // X and Y are doubles formatted by ToString with the current culture, so the decimal
            // separator can differ between devices.
            holder.xColumn.Text = item.X.ToString();
            holder.yColumn.Text = item.Y.ToString();

            return convertView;
        }

        private class ViewHolder : Java.Lang.Object
        {
            public TextView xColumn;
            public TextView yColumn;
        }
    }
}
