/*
 * Pager adapter whose pages are ready-made Views kept in a list that callers change at runtime.
 * Each page object is the view itself, so InstantiateItem attaches the list entry to the container
 * and IsViewFromObject compares by reference. AddView and RemoveView detach the adapter from the
 * pager, change the list, then attach it again, so the pager rebuilds its pages from the updated
 * list.
 */
using System.Collections.Generic;
using Android.Support.V4.View;
using Android.Views;
using Java.Lang;

namespace Firebrigade.App.Android.SpecterTools
{
    public class SpecterPagerAdapter : PagerAdapter
    {
        private readonly List<View> views = new List<View>();

        public override int Count
        {
            get
            {
                return this.views.Count;
            }
        }

        public override int GetItemPosition(Object obj)
        {
            // A view no longer in the list yields PositionNone, which tells the pager to drop that
            // page.
            var position = this.views.IndexOf((View)obj);
            
            if (position == -1)
            {
                return PositionNone;
            }

            return position;
        }

        public override Object InstantiateItem(ViewGroup container, int position)
        {
            var newView = this.views[position];
            
            container.AddView(newView);

            return newView;
        }

        public override void DestroyItem(ViewGroup container, int position, Object obj)
        {
            // The view to detach is looked up by index in the current list.
            container.RemoveView(this.views[position]);
        }

        public int GetCount()
        {
            return this.views.Count;
        }

        public override bool IsViewFromObject(View view, Object obj)
        {
            return view == obj;
        }

        public int AddView(View v, ViewPager pager)
        {
            return AddView(v, pager, this.views.Count);
        }

        public int AddView(View v, ViewPager pager, int position)
        {
            // The position must be between 0 and Count; otherwise Insert throws
            // ArgumentOutOfRangeException. The return value is the position given.
            pager.Adapter = null;

            this.views.Insert(position, v);

            pager.Adapter = this;

            return position;
        }

        public int RemoveView(ViewPager pager, View v)
        {
            // A view that is not in the list gives IndexOf -1, and indexing the list with -1
            // throws ArgumentOutOfRangeException.
            return RemoveView(pager, this.views.IndexOf(v));
        }

        public int RemoveView(ViewPager pager, int position)
        {
            pager.Adapter = null;

            this.views.Remove(this.views[position]);
            pager.Adapter = this;

            return position;
        }

        public View GetView(int position)
        {
            return this.views[position];
        }
    }
}
