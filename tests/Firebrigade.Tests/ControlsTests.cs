/*
 * Tests the custom pager adapter, the swipey tab strip and the scroll view with callbacks. The
 * test class serves as the tab adapter, so every tab is a fixed-size Tab that records its
 * highlight percentage. It also serves as the scroll callback, so each scroll is appended to a
 * list as "l t oldl oldt". One test inserts pages, drags across the strip to turn the page, and
 * checks the pager position and both tabs' highlights. It then scrolls the scroll view and checks
 * the callback.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Firebrigade.App.Android.Interfaces;
using Firebrigade.App.Android.SpecterTools;
using Firebrigade.App.Android.ViewPagerExtensions;
using Xunit;

namespace Firebrigade.Tests
{
    public class ControlsTests : ITabsAdapter, IOnScrollChangedCallback
    {
        private readonly Context context = new Context();
        private readonly List<string> scrolls = new List<string>();

        [Fact]
        public void DragOnTheStripTurnsThePageAndScrollingReachesTheCallback()
        {
            var pager = new ViewPager(context);
            var pages = new SpecterPagerAdapter();
            var first = new TextView(context);
            // Two pages are appended, then the first view is inserted at index 0. The call returns
            // that index and the view is found there.
            for (int i = 0; i < 2; i++) pages.AddView(new TextView(context), pager);
            Assert.Equal(0, pages.AddView(first, pager, 0));
            Assert.Same(first, pages.GetView(0));
            // The pager is 1000 pixels wide, so moving to page 1 puts ScrollX at 1000.
            pager.Layout(0, 0, 1000, 1600);
            // Built as a layout inflates it, measured and laid out as the framework does.
            var tabs = new SwipeyTabsView(context, null);
            tabs.SetViewPager(pager);
            tabs.SetAdapter(this);
            MeasureAndLayout(tabs);
            var firstTab = (Tab)tabs.GetChildAt(0);
            var second = (Tab)tabs.GetChildAt(1);
            // Before any drag, the current tab (0) is fully highlighted and the next one not at
            // all. Each tab measures itself as 100 by 48.
            Assert.Equal(new[] { 100, 0 }, new[] { firstTab.Highlight, second.Highlight });
            Assert.Equal(new[] { 100, 48 }, new[] { second.Width, second.Height });

            // Dragging from x 800 to x 200 moves 600 pixels to the left, which turns the pager
            // from page 0 to page 1 and moves the full highlight to the second tab.
            foreach (var (action, x) in new[] { (MotionEventActions.Down, 800), (MotionEventActions.Move, 200), (MotionEventActions.Up, 200) })
                tabs.DispatchTouchEvent(MotionEvent.Obtain(0, 0, action, x, 0, 0));
            MeasureAndLayout(tabs);

            Assert.Equal(new[] { 1, 1000 }, new[] { pager.CurrentItem, pager.ScrollX });
            Assert.Equal(new[] { 0, 100 }, new[] { firstTab.Highlight, second.Highlight });

            var scrollView = new SpecterScrollView(context);
            scrollView.SetOnScrollChangedCallback(this);
            scrollView.ScrollTo(0, 300);
            // The callback gets the new position first and then the old one, so scrolling from the
            // origin to y 300 records "0 300 0 0".
            Assert.Equal(new[] { "0 300 0 0" }, scrolls);
        }

        private static void MeasureAndLayout(SwipeyTabsView tabs)
        {
            // The width is exactly 1000, and the height may be at most 100, which leaves room for
            // the 48-pixel tabs.
            tabs.Measure(MeasureSpec.MakeMeasureSpec(1000, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(100, MeasureSpecMode.AtMost));
            tabs.Layout(0, 0, tabs.MeasuredWidth, tabs.MeasuredHeight);
        }

        View ITabsAdapter.GetView(int position) => new Tab(context);

        void IOnScrollChangedCallback.OnScroll(int l, int t, int oldl, int oldt) => scrolls.Add($"{l} {t} {oldl} {oldt}");

        private class Tab : TextView, ISwipeyTab
        {
            public Tab(Context context) : base(context)
            {
            }

            public int Highlight { get; private set; }

            public void SetHighlightPercentage(int percent) => Highlight = percent;

            /// <summary>
            /// A fixed size keeps the width and height assertions independent of the text or font.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(100, 48);
        }
    }
}
