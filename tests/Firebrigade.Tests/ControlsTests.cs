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
        public void DragOnATabTurnsThePageAndScrollingReachesTheCallback()
        {
            var pager = new ViewPager(context);
            var pages = new SpecterPagerAdapter();
            for (int i = 0; i < 3; i++) pages.AddView(new TextView(context), pager);
            pager.Layout(0, 0, 1000, 1600);
            var tabs = new HostedTabs(context);
            tabs.SetViewPager(pager);
            tabs.SetAdapter(this);
            tabs.MeasureAndLayout();
            var first = (Tab)tabs.GetChildAt(0);
            var second = (Tab)tabs.GetChildAt(1);
            Assert.Equal(new[] { 100, 0 }, new[] { first.Highlight, second.Highlight });

            foreach (var (action, x) in new[] { (MotionEventActions.Down, 800), (MotionEventActions.Move, 200), (MotionEventActions.Up, 200) })
                second.DispatchTouchEvent(MotionEvent.Obtain(0, 0, action, x, 0, 0));
            tabs.MeasureAndLayout();

            Assert.Equal(new[] { 1, 1000 }, new[] { pager.CurrentItem, pager.ScrollX });
            Assert.Equal(new[] { 0, 100 }, new[] { first.Highlight, second.Highlight });

            var scrollView = new SpecterScrollView(context);
            scrollView.SetOnScrollChangedCallback(this);
            scrollView.ScrollTo(0, 300);
            Assert.Equal(new[] { "0 300 0 0" }, scrolls);
        }

        View ITabsAdapter.GetView(int position) => new Tab(context);

        void IOnScrollChangedCallback.OnScroll(int l, int t, int oldl, int oldt) => scrolls.Add($"{l} {t} {oldl} {oldt}");

        // Plays the host's measure and layout pass on the control's `new` members.
        private class HostedTabs : SwipeyTabsView
        {
            public HostedTabs(Context context) : base(context, null, 0)
            {
            }

            public void MeasureAndLayout()
            {
                onMeasure(MeasureSpec.MakeMeasureSpec(1000, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(100, MeasureSpecMode.AtMost));
                bool changed = Width != MeasuredWidth;
                Layout(0, 0, MeasuredWidth, MeasuredHeight);
                if (changed) OnSizeChanged(Width, Height, 0, 0);
                onLayout(changed, 0, 0, Width, Height);
            }
        }

        private class Tab : TextView, ISwipeyTab
        {
            public Tab(Context context) : base(context)
            {
            }

            public int Highlight { get; private set; }

            public void SetHighlightPercentage(int percent) => Highlight = percent;

            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(100, 48);
        }
    }
}
