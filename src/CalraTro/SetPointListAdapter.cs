/*
 * Binds a list of set point models to list rows that show the index, power, pulse count, corrected
 * burst time and an include checkbox. Each row view is inflated once and then reused, keeping its
 * widgets in a holder stored in the view's tag, and its click handlers are attached only when it
 * is inflated. Selection is kept both in each model's IsSelected flag and in the one activated
 * view held in mSelectedView. Row and checkbox clicks report back through the update listener.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using QuaveNo;

namespace CalraTro
{
    class SetPointListAdapter : ArrayAdapter
	{
		private List<SetPointModel> modelItems;
		private LayoutInflater mInflater;
		private ISetPointListUpdateListener mUpdateListener;
		/// <summary>
		/// The row view currently shown as selected, or null. Views are recycled, so it can end up
		/// showing another model, which GetView corrects.
		/// </summary>
		private View mSelectedView;

		public SetPointListAdapter(Context context, List<SetPointModel> resource, ISetPointListUpdateListener updateListener)
			: base(context, Resource.Layout.fragment_measurement_setpoint_row, resource)
		{
			this.modelItems = resource;
			// The context must be an Activity, or this cast throws.
			mInflater = ((Activity)context).LayoutInflater;
			mSelectedView = null;
            mUpdateListener = updateListener;
		}

        public override int Count
        {
			get
			{
				return modelItems.Count;
			}
        }

        public override Object GetItem(int position)
		{
			return modelItems[position];
		}

        public override long GetItemId(int position)
		{
			// The id is the position, so ids shift when rows are inserted or removed.
			return position;
		}

        public override View GetView(int position, View convertView, ViewGroup parent)
		{
			ViewHolder holder;
			if (convertView == null)
			{
				convertView = mInflater.Inflate(Resource.Layout.fragment_measurement_setpoint_row, parent, false);

                // The handler reads the model from the holder when clicked, so it follows whatever
                // model the recycled view shows. Clicking the selected row again deselects it and
                // reports null.
                convertView.Click += (sender, e) =>
                {
                    View senderForm = (sender as View);
                
                    if(mSelectedView == senderForm)
                    {
                        SetSelected(senderForm, false);
                        mSelectedView = null;
                        mUpdateListener.OnSetPointSelection(null);
                    }
                    else
                    {
                        SetSelected(senderForm, true);
                        if (mSelectedView != null)
                        {
                            SetSelected(mSelectedView, false);
                        }
                        mSelectedView = senderForm;
                        ViewHolder viewHolder = senderForm.Tag as ViewHolder;
                        mUpdateListener.OnSetPointSelection(viewHolder.model);
                    }
                };

				holder = new ViewHolder();
				holder.indexColumn = (TextView)convertView.FindViewById(Resource.Id.setpointindex_column);
				holder.powerColumn = (TextView)convertView.FindViewById(Resource.Id.power_column);
				holder.pulseColumn = (TextView)convertView.FindViewById(Resource.Id.NumberOfPulses_column);
				holder.corrBurstTimeColumn = (TextView)convertView.FindViewById(Resource.Id.burstTime_column);
				holder.cb = (CheckBox)convertView.FindViewById(Resource.Id.included);
				// The checkbox tag is reset on every bind, so the model edited here is the row's
				// current one, and its IsEnabled is set to 1 or 0.
				holder.cb.Click += (sender, e) =>
				{
					CheckBox cb = (CheckBox)sender;
					var model = cb.Tag as SetPointModel;
					model.IsEnabled = cb.Checked ? 1 : 0;

					mUpdateListener.OnSetPointChange(model);
				};
				convertView.Tag = holder;
			}
			else
			{
				// A recycled view brings its holder in its tag.
				holder = convertView.Tag as ViewHolder;
			}

			//setup data  
			SetPointModel setPointModel = modelItems[position];
			// Index is 1-based: position 0 shows "1". A power of 12.345 shows as "12.3".
			holder.indexColumn.Text = (position + 1).ToString();
			holder.powerColumn.Text = setPointModel.Power.ToString("0.0");
			holder.pulseColumn.Text = setPointModel.NumberOfPulses.ToString("0");
			holder.corrBurstTimeColumn.Text = setPointModel.CorrBurstTime.ToString("0.0");
			holder.cb.Tag = setPointModel;
			holder.model = setPointModel;
			holder.cb.Checked = setPointModel.IsEnabled == 1;

			// A recycled view may still be activated from a previous model, so selection is
			// reapplied from the model here.
			if (setPointModel.IsSelected)
			{
				if (mSelectedView != null && mSelectedView != convertView)
				{
					SetSelected(mSelectedView, false);
				}
				mSelectedView = convertView;
				SetSelected(convertView, true);
			}
			else
			{
				if (convertView.Activated)
				{
					if (mSelectedView == convertView)
					{
						mSelectedView = null;
					}
					SetSelected(convertView, false);
				}
			}
			return convertView;
		}


		private void SetSelected(View view, bool selected)
		{
			view.Activated = selected;
		}

		class ViewHolder : Object
		{
			public TextView indexColumn;
			public TextView powerColumn;
			public TextView pulseColumn;
			public TextView corrBurstTimeColumn;
			public CheckBox cb;
			public SetPointModel model;
		}
	}
}
