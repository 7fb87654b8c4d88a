/*
 * Backs a list of alarm records, where each row shows a date, the contact and the message, and has
 * a delete button. Rows are reused, so the delete handler is attached only when a row is first
 * inflated. It finds its record through the position in the button's Tag, which every GetView call
 * refreshes. Deleting removes the record from the store and from the in-memory list, and may ask
 * the owning activity to reload the records.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;

namespace Firebrigade.App.Android.Adapters
{
    public class AlarmsListAdapter : BaseAdapter
    {
        private readonly MainActivity _owner;
        private List<AlarmRecord> _data;
        private readonly IAlarmsStore _storeAlarms;
        private readonly LayoutInflater _inflater;

        public AlarmsListAdapter(MainActivity activity, List<AlarmRecord> data, IAlarmsStore store)
        {
            _owner = activity;
            _data = data;
            _storeAlarms = store;
            _inflater = (LayoutInflater)_owner.GetSystemService(global::Android.Content.Context.LayoutInflaterService);

        }
        public override int Count => _data.Count();

        public override Java.Lang.Object GetItem(int position)
        {
            return _data[position];
        }

        public List<AlarmRecord> GetItems()
        {
            return _data;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public void AddItems(List<AlarmRecord> items)
        {
            AddItems(items, -1);
        }

        /// <summary>
        /// An offset of -1 replaces the whole list. Otherwise the first offset old entries are kept
        /// and the new items appended.
        /// </summary>
        public void AddItems(List<AlarmRecord> items, int offset)
        {
            if (offset == -1)
            {
                _data = items;

            }
            else
            {
                // Example: with five old entries and offset 3, entries 0 to 2 are kept and the new
                // items follow them. The offset must not exceed the current count, or reading
                // _data[i] throws.
                var newData = new List<AlarmRecord>();
                for (int i = 0; i < offset; i++)
                {
                    newData.Add(_data[i]);
                }

                newData.AddRange(items);

                _data = newData;
            }

        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var createView = convertView == null;


            View view = convertView ?? _inflater.Inflate(Resource.Layout.AlarmRecordItem, null);

            var item = _data[position];
            var tvContact = view.FindViewById<TextView>(Resource.Id.tvRecContact);
            var tvContent = view.FindViewById<TextView>(Resource.Id.tvRecContent);
            var bDelete = view.FindViewById<ImageButton>(Resource.Id.bDelete);
            // The record date is turned into Unix milliseconds for a Java Date and printed in the
            // fixed dd.MM.yyyy pattern.
            var date = new Java.Text.SimpleDateFormat("dd.MM.yyyy").Format(new Java.Util.Date(item.Date.ToUnixTimeMilliseconds()));

            // The name is added in brackets only when it differs from the contact, giving "date -
            // contact (name)"; otherwise the row reads "date - contact".
            tvContact.Text = item.Contact == item.ContactName ? string.Format("{0} - {1}", date, item.Contact) : string.Format("{0} - {1} ({2})", date, item.Contact, item.ContactName);
            tvContent.Text = item.Message;

            // Refreshed on every bind so that a reused row's handler deletes the record the row
            // shows now.
            bDelete.Tag = position;

            if (createView)
            {

                bDelete.Click += (v, a) => {

                    int pos = (int)((View)v).Tag;

                    var record = _data[pos];

                    _storeAlarms.Delete(record);

                    _data.RemoveAt(pos);
                    // Removing the last remaining record, or the one at position 0, asks the
                    // owning activity to reload the records; the redraw below happens in every
                    // case.
                    if (_data.Count == 0 || pos == 0)
                    {
                        _owner.LoadAlarmRecords();
                    }

                    NotifyDataSetChanged();

                };
            }

            return view;
        }
    }
}
