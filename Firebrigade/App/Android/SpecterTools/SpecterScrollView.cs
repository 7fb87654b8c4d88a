/*
 * ScrollView that forwards every scroll change to one optional callback, so other code can react
 * to scroll offsets. The three constructors mirror the base ones for creation from code and from
 * XML.
 */
using Android.Content;
using Android.Util;
using Android.Widget;
using Firebrigade.App.Android.Interfaces;

namespace Firebrigade.App.Android.SpecterTools
{
    public class SpecterScrollView : ScrollView
    {
        public SpecterScrollView(Context context, IAttributeSet attrs, int defStyle)
                : base(context, attrs, defStyle)
        {

        }

        public SpecterScrollView(Context context, IAttributeSet attrs)
                : base(context, attrs)
        {

        }

        public SpecterScrollView(Context context)
                : base(context)
        {

        }

        /// <summary>
        /// Only one listener is held. Setting a new one replaces the old one, and null turns
        /// forwarding off.
        /// </summary>
        private IOnScrollChangedCallback mOnScrollChangedCallback;

        protected override void OnScrollChanged(int l, int t, int oldl,
                int oldt)
        {
            // The base handler runs first, then the callback gets the new and old left/top offsets
            // in the same order.
            base.OnScrollChanged(l, t, oldl, oldt);
            if (this.mOnScrollChangedCallback != null)
                this.mOnScrollChangedCallback.OnScroll(l, t, oldl, oldt);
        }

        public IOnScrollChangedCallback GetOnScrollChangedCallback()
        {
            return this.mOnScrollChangedCallback;
        }

        public void SetOnScrollChangedCallback(
                IOnScrollChangedCallback onScrollChangedCallback)
        {
            this.mOnScrollChangedCallback = onScrollChangedCallback;
        }
    }
}
