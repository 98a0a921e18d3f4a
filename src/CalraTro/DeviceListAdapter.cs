/*
 * Feeds the connection list view with one row per DeviceListItem, showing its name and a Bluetooth
 * icon chosen by the item's connection status. The list passed in is kept by reference, so Count
 * and GetView follow changes the caller makes to it.
 */
using Android.Content;
using Java.Lang;
using Android.Views;
using Android.Widget;
using Android.App;
using System.Collections.Generic;

namespace CalraTro
{
    class DeviceListAdapter : ArrayAdapter
    {

        List<DeviceListItem> items;
        private LayoutInflater mInflater;
        /// <summary>
        /// Indexed by ConnectionStatus: 0 gives grey, 1 and 2 give black, 3 gives yellow. A status
        /// outside 0-3 makes GetView throw.
        /// </summary>
        private int[] imageResId = new int[] { Resource.Drawable.ic_bluetooth_grey, Resource.Drawable.ic_bluetooth_black, Resource.Drawable.ic_bluetooth_black, Resource.Drawable.ic_bluetooth_yellow };

        public DeviceListAdapter(Context context, List<DeviceListItem> resource) : base(context, Resource.Layout.list_item_device, resource)
        {
            items = resource;
            // The context must be an Activity; any other Context fails this cast.
            mInflater = ((Activity)context).LayoutInflater;
        }

        public override int Count
        {
            get
            {
                return items.Count;
            }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return items[position];
        }
      
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder;

            // Rows are recycled: a new row is inflated only when there is none to reuse. Its
            // looked-up views are kept in Tag so reused rows skip FindViewById.
            if (convertView == null)
            {
                convertView = mInflater.Inflate(Resource.Layout.list_item_device, parent, false);
                holder = new ViewHolder();

                holder.text = (TextView)convertView.FindViewById(Resource.Id.text);
                holder.image = (ImageView)convertView.FindViewById(Resource.Id.image);

                convertView.Tag = holder;
            }
            else
            {
                holder = (ViewHolder)convertView.Tag;
            }

            DeviceListItem item = items[position];
            holder.text.Text = item.Name;
            holder.image.SetImageResource(imageResId[item.ConnectionStatus]);
            return convertView;
        }

        private class ViewHolder : Java.Lang.Object
        {
            public TextView text;
            public ImageView image;
        }
    }
}
