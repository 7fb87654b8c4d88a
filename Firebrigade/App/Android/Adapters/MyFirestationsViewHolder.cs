/*
 * Holds one firestation row and handles unpairing it. The delete click is wired once in the
 * constructor and reads EntityId at click time, so it follows whichever station the adapter last
 * bound. Unpairing needs a network connection; without one, a toast is shown and nothing else
 * happens. With a connection, a yes/no dialog opens, and only yes sends an unpair command with the
 * entity id on the bus.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using Firestation.Shared;
using Firestation.Shared.Commands;
using LorneVex.Core.Mobile.Interfaces;
using Firebrigade.App.Android.Helpers;

namespace Firebrigade.App.Android.Adapters
{
    public class MyFirestationsViewHolder :RecyclerView.ViewHolder
    {
        public string EntityId { get; set; }
        public TextView TvName { get; }

        private readonly IBus _bus;
        private readonly Activity _activity;

        public MyFirestationsViewHolder(Activity activity, View view, IBus bus) : base (view)
        {
            _bus = bus;
            _activity = activity;

            view.FindViewById(Resource.Id.ibDelete).Click += (a, b) =>
            {
                UnpairStation();
            };

            TvName = view.FindViewById<TextView>(Resource.Id.tvItemName);
        }

        private void UnpairStation()
        {
            if (!ConnectionHelper.IsConnected(_activity))
            {
                Toast.MakeText(_activity, Resource.String.noInternet, ToastLength.Long).Show();
                return;
            }

            global::Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(_activity);


            builder.SetMessage(Resource.String.fsUnpairConfirm);


            builder.SetPositiveButton(Resource.String.yes, (d, _) =>
            {
                var cmd = new UnpairFirestationCommand(EntityId);

                _bus.Send(cmd);

                (d as AlertDialog).Dismiss();

            });

            builder.SetNegativeButton(Resource.String.no, (d, _) =>
            {
                (d as AlertDialog).Dismiss();
            });

            var dialog = builder.Create();
            // The title bar is removed before Show, because Android accepts window features only
            // before the dialog's content is set.
            dialog.RequestWindowFeature((int)global::Android.Views.WindowFeatures.NoTitle);
            dialog.Show();
        }
    }
}
