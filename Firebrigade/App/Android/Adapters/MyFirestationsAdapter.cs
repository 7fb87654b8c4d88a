/*
 * Binds a list of firestation view models to a RecyclerView. Each holder gets its row's entity id
 * and name when it is bound. Holders are built with the activity and the bus so that their own
 * delete button can act on that id. Data is the same list passed to the constructor, so a caller
 * that changes it must notify the adapter.
 */
using Android.App;
using Android.Views;
using Android.Support.V7.Widget;
using Firestation.Shared.ViewModels;
using LorneVex.Core.Mobile.Interfaces;
using System.Collections.Generic;

namespace Firebrigade.App.Android.Adapters
{
    public class MyFirestationsAdapter : RecyclerView.Adapter
    {
        private readonly Activity _activity;
        private readonly IBus _bus;

        public List<MyFirestationViewModel> Data { get; }

        public MyFirestationsAdapter(Activity activity, IBus bus, List<MyFirestationViewModel> items)
        {
            Data = items;
            _activity = activity;
            _bus = bus;
        }

        public override int ItemCount => Data.Count;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = (MyFirestationsViewHolder)holder;
            var vm = Data[position];

            // Set on every bind so that a recycled holder acts on the station it now shows.
            viewHolder.EntityId = vm.EntityId;

            viewHolder.TvName.Text = vm.Name;
        }


        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.MyFirestationsListItem, parent, false);

            return new MyFirestationsViewHolder(_activity, itemView, _bus);
        }
    }


}
