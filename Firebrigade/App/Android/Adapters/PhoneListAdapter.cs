/*
 * Backs a list of saved phone numbers, showing the phone and the name on each row, with a delete
 * button. Both the row and its delete button carry the row position in Tag, refreshed on each
 * GetView call. Their click handlers are attached only when a row is first inflated. A row click
 * passes the number to the optional callback. Delete removes the number from the store and from
 * the list, then redraws.
 */
using System;
using System.Collections.Generic;
using Android.Widget;
using Firestation.Shared.Models;
using Android.Views;
using Firestation.Shared.Interfaces;

namespace Firebrigade.App.Android.Adapters
{
    public class PhoneListAdapter : BaseAdapter
    {
        private readonly MainActivity owner;
        private List<PhoneNumber> data;
        private readonly IPhoneNumbersStore _storePhoneNumber;
        private readonly LayoutInflater inflater;

        private readonly Action<PhoneNumber> _onClick;

        public PhoneListAdapter(MainActivity activity, List<PhoneNumber> data, IPhoneNumbersStore store, Action<PhoneNumber> onClick)
        {
            owner = activity;
            this.data = data;
            _storePhoneNumber = store;
            _onClick = onClick;
            inflater = LayoutInflater.FromContext(activity);
        }

        public override int Count => data.Count;

        public override Java.Lang.Object GetItem(int position)
        {
            return data[position];
        }

        public List<PhoneNumber> GetItems()
        {
            return data;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public void AddItems(List<PhoneNumber> items)
        {
            AddItems(items, -1);
        }

        /// <summary>
        /// An offset of -1 replaces the list. Otherwise the first offset old entries are kept
        /// before the new items are appended.
        /// </summary>
        public void AddItems(List<PhoneNumber> items, int offset)
        {
            if (offset == -1)
            {
                data = items;

            }
            else
            {
                // Example: offset 2 keeps the first two old numbers and appends the new ones. The
                // offset must not exceed the current count, or the copy loop reads past the end.
                var newData = new List<PhoneNumber>();
                for (int i = 0; i < offset; i++)
                {
                    newData.Add(data[i]);
                }
                newData.AddRange(items);

                data = newData;
            }

        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {

            var createView = convertView == null;

            View view = convertView ?? inflater.Inflate(Resource.Layout.PhonenumberItem, null);

            // Stored on every bind because the row click handler below is attached only once and
            // must find the number the reused row shows now.
            view.Tag = position;

            var item = data[position];
            var tvPhone = view.FindViewById<TextView>(Resource.Id.tvUEmail);
            tvPhone.Text = item.Phone;


            var tvName = view.FindViewById<TextView>(Resource.Id.tvUName);
            tvName.Text = item.Name;

            var bDelete = view.FindViewById<ImageButton>(Resource.Id.bDelete);

            bDelete.Tag = position;

            if (createView)
            {

                bDelete.Click += (v, a) => {

                    int pos = (int)((View)v).Tag;

                    var contact = data[pos];

                    _storePhoneNumber.Delete(contact);

                    // The list is shrunk before the redraw so that Count and the positions match
                    // the store after the delete.
                    data.RemoveAt(pos);

                    NotifyDataSetChanged();

                };

                view.Click += (v, a) => {

                    int pos = (int)((View)v).Tag;

                    var contact = data[pos];

                    // Without a callback, a row click does nothing.
                    _onClick?.Invoke(contact);
                };
            }

            return view;
        }

    }
}
