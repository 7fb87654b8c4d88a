/*
 * A dialog that lets the user pick a whole number from 0 to 60. OK reports the value through
 * AfterChange and closes; Cancel closes without reporting.
 */
using System;
using Android.Widget;
using Android.Support.V4.App;

namespace Firebrigade.App.Android.Fragments
{
	public class NumberPickerFragment : DialogFragment
	{
		public Action<int> AfterChange { get; set; }

		private int _initVal;

		private NumberPicker npNumber;

		public override global::Android.Views.View OnCreateView(global::Android.Views.LayoutInflater inflater, global::Android.Views.ViewGroup container, global::Android.OS.Bundle savedInstanceState)
		{
			this.Dialog.Window.RequestFeature(global::Android.Views.WindowFeatures.NoTitle);

			global::Android.Views.View v = inflater.Inflate(Resource.Layout.NumberPicker, container, false);

			npNumber = v.FindViewById<NumberPicker>(Resource.Id.npNumber);
			npNumber.MinValue = 0;
			npNumber.MaxValue = 60;
			npNumber.Value = _initVal;

			v.FindViewById(Resource.Id.bOk).Click += delegate {
				AfterChange?.Invoke(npNumber.Value);
				this.Dismiss();
			};
			v.FindViewById(Resource.Id.bCancel).Click += delegate {
				this.Dismiss();
			};

			return v;
		}

		/// <summary>
		/// May be called before or after the view exists: the value is kept for OnCreateView, and
		/// it is also pushed to the picker if the picker is already built.
		/// </summary>
		public void SetInitVal(int val)
		{
			_initVal = val;
			if (npNumber != null)
			{
				npNumber.Value = val;

			}
		}
	}
}
