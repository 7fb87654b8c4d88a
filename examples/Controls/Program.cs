// Example of two controls that no layout of the app uses: SwipeyTabsView following a ViewPager's page
// scrolls and a touch drag on one of its tabs, and SpecterScrollView passing its scrolls to a callback.
using System;
using System.Linq;
using Android.Content;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Firebrigade.App.Android.Interfaces;
using Firebrigade.App.Android.SpecterTools;
using Firebrigade.App.Android.ViewPagerExtensions;

namespace Firebrigade.Examples.Controls
{
    public static class Program
    {
        private static readonly string[] Titles = { "Messages", "Phones", "Settings" };

        public static void Main()
        {
            var context = new Context();
            var pager = new ViewPager(context) { PageMargin = 20 };
            var pages = new SpecterPagerAdapter();
            foreach (var title in Titles)
            {
                pages.AddView(new TextView(context) { Text = title + " page" }, pager);
            }
            pager.Layout(0, 0, 1000, 1600);

            var tabs = new SwipeyTabsView(context, null);
            tabs.SetViewPager(pager);
            tabs.SetAdapter(new TitleTabsAdapter(context, Titles));
            Show("bound to the pager", pager, tabs);

            // A swipe from page 0 to page 1, reported as the pager reports it: page, offset, pixels.
            var page = pager.Width + pager.PageMargin;
            foreach (var offset in new[] { 0.25f, 0.5f, 0.75f })
            {
                pager.ScrollTo((int)(offset * page), 0);
                tabs.OnPageScrolled(0, offset, (int)(offset * page));
                Show("page scrolled 0 + " + offset, pager, tabs);
            }
            pager.SetCurrentItem(1, false);
            pager.ScrollTo(page, 0);
            tabs.OnPageScrolled(1, 0, 0);
            Show("page scrolled 1 + 0", pager, tabs);

            // A finger drags the Settings tab to the left: the tabs drive the pager by a fake drag.
            var settings = tabs.GetChildAt(2);
            settings.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 800, 20, 0));
            Show("touch down at 800", pager, tabs);
            foreach (var x in new[] { 500, 200 })
            {
                settings.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Move, x, 20, 0));
                Show("touch move to " + x, pager, tabs);
            }
            settings.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, 200, 20, 0));
            Show("touch up at 200", pager, tabs);

            var scrollView = new SpecterScrollView(context);
            scrollView.SetOnScrollChangedCallback(new PrintingScrollCallback());
            Console.WriteLine("SpecterScrollView ScrollTo(0, 300), ScrollTo(0, 750), ScrollBy(0, -750):");
            scrollView.ScrollTo(0, 300);
            scrollView.ScrollTo(0, 750);
            scrollView.ScrollBy(0, -750);
        }

        /// <summary>Measures and lays the strip out as the next frame would, then prints each tab's left edge and highlight.</summary>
        private static void Show(string step, ViewPager pager, SwipeyTabsView tabs)
        {
            tabs.Measure(MeasureSpec.MakeMeasureSpec(1000, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(100, MeasureSpecMode.AtMost));
            tabs.Layout(0, 0, tabs.MeasuredWidth, tabs.MeasuredHeight);
            var described = Enumerable.Range(0, tabs.ChildCount)
                .Select(index => (TitleTab)tabs.GetChildAt(index))
                .Select(tab => $"{tab.Text} {tab.Left} ({tab.HighlightPercentage}%)");
            Console.WriteLine($"{step,-22} page {pager.CurrentItem} scrollX {pager.ScrollX,4}: {string.Join(", ", described)}");
        }
    }

    /// <summary>A tab as wide as its title (20 px a letter) and 48 px high, keeping its highlight.</summary>
    public class TitleTab : TextView, ISwipeyTab
    {
        public TitleTab(Context context, string title) : base(context)
        {
            Text = title;
        }

        public int HighlightPercentage { get; private set; }

        public void SetHighlightPercentage(int percent)
        {
            HighlightPercentage = percent;
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(Math.Min(Text.Length * 20, MeasureSpec.GetSize(widthMeasureSpec)), Math.Min(48, MeasureSpec.GetSize(heightMeasureSpec)));
        }
    }

    public class TitleTabsAdapter : ITabsAdapter
    {
        private readonly Context context;
        private readonly string[] titles;

        public TitleTabsAdapter(Context context, string[] titles)
        {
            this.context = context;
            this.titles = titles;
        }

        public View GetView(int position)
        {
            return new TitleTab(this.context, this.titles[position]);
        }
    }

    public class PrintingScrollCallback : IOnScrollChangedCallback
    {
        public void OnScroll(int l, int t, int oldl, int oldt)
        {
            Console.WriteLine($"  OnScroll(l {l}, t {t}, oldl {oldl}, oldt {oldt})");
        }
    }
}
