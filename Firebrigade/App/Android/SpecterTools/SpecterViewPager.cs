/*
 * ViewPager whose touch swiping can be switched off. Touch is disabled by default, so pages change
 * only from code until SetOnTouchEnabled(true) is called.
 */
using Android.Content;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;

namespace Firebrigade.App.Android.SpecterTools
{
    /// <summary>
    /// The Register attribute gives the Java class name used to reference this view in XML layouts.
    /// </summary>
    [Register("com.lornevex.components.SpecterViewPager")]
	public class SpecterViewPager : ViewPager
	{
		private bool IsTouchEnabled = false;

		public SpecterViewPager (Context context) : base (context)
		{
		}

		public SpecterViewPager (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public override bool OnInterceptTouchEvent (MotionEvent e)
		{
			// With touch disabled, the && short-circuits, so the base is never called and the
			// touch is neither intercepted nor consumed.
			return IsTouchEnabled && base.OnInterceptTouchEvent(e);
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
			return IsTouchEnabled && base.OnTouchEvent (e);
		}

		public void SetOnTouchEnabled(bool isEnabled)
		{
			this.IsTouchEnabled = isEnabled;
		}
	}
}
