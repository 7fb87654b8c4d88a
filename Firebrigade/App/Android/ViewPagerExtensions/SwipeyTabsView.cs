/*
 * Tab strip that slides its tab views in step with a ViewPager's scrolling. For each tab it keeps
 * a resting x (oldPos) and one target x for each scroll direction (leftPos, rightPos), all
 * computed around the current page. OnPageScrolled interpolates currentPos between the rest and
 * target values, and OnLayout places tabs at currentPos, highlighting those near the center. Tabs
 * are built only once both SetAdapter and SetViewPager have been called, in either order. Touches
 * on the strip or its tabs become fake drags of the pager.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Widget;
using IOnPageChangeListener = Android.Support.V4.View.ViewPager.IOnPageChangeListener;
using Math = System.Math;
using Firebrigade.App.Android.Helpers;
using Firebrigade.App.Android.Enums;
using Firebrigade.App.Android.Interfaces;

namespace Firebrigade.App.Android.ViewPagerExtensions
{
    public class SwipeyTabsView : RelativeLayout, IOnPageChangeListener, View.IOnTouchListener
	{
		private static readonly string TAG = "com.example.viewpager.extensions";

		private int mPosition;
		private const int SHADOW_WIDTH = 20;

		private ViewPager mPager;
		private ITabsAdapter mAdapter;

		private List<TabPosition> mPositions = new List<TabPosition>();

		private int mTabsCount;

		private int mWidth;
		private int mCenter;
		private int mHighlightOffset;

		private int mWidthMeasureSpec;
		private int mHeightMeasureSpec;

		/// <summary>
		/// -1 means unset; OnSizeChanged then replaces it with the view width, so parked tabs sit a
		/// full strip width beyond either edge.
		/// </summary>
		private int mOutsideOffset = -1;

		private float mDragX;


		public SwipeyTabsView (Context context) : this (context, null)
		{
		}

		public SwipeyTabsView (Context context, IAttributeSet attrs) : this (context, attrs, 0)
		{
		}

		public SwipeyTabsView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			TypedArray a = context.ObtainStyledAttributes (attrs, Resource.Styleable.SwipeyTabsView, defStyle, 0);
			// Reads the first attribute of the styleable; when it is absent the value stays -1.
			mOutsideOffset = (int)a.GetDimension (0, -1);
			a.Recycle ();

			HorizontalFadingEdgeEnabled = true;
			// Fade edges are 20dp wide, e.g. 40px at density 2.0.
			SetFadingEdgeLength ((int)(Resources.DisplayMetrics.Density * SHADOW_WIDTH));
			SetWillNotDraw (false);
			SetOnTouchListener (this);
		}

		protected override float LeftFadingEdgeStrength
		{
			get { return 1.0f; }
		}

		protected override float RightFadingEdgeStrength
		{
			get { return 1.0f; }
		}

		public void NotifyDatasetChanged ()
		{
			if (mPager != null && mAdapter != null)
			{
				InitTabs ();
				// Re-measures with the specs stored by OnMeasure, so the new tabs get widths
				// before positions are computed.
				Measure (mWidthMeasureSpec, mHeightMeasureSpec);
			}
		}

		public void SetAdapter (ITabsAdapter adapter)
		{
			mAdapter = adapter;
			if (mPager != null && mAdapter != null)
			{
				InitTabs ();
			}
		}

		public void SetViewPager (ViewPager pager)
		{
			mPager = pager;
			// This replaces any page-change listener already set on the pager with the deprecated
			// single-listener setter.
			mPager.SetOnPageChangeListener (this);
			if (mPager != null && mAdapter != null)
			{
				InitTabs ();
			}
		}

		private void InitTabs ()
		{
			// Children and positions are cleared first, so calling this again does not duplicate
			// tabs.
			RemoveAllViews ();
			mPositions.Clear ();

			if (mAdapter == null || mPager == null)
			{
				return;
			}

			// The tab count comes from the pager's adapter, while mAdapter only supplies each
			// tab's view.
			for (int i = 0; i < mPager.Adapter.Count; i++)
			{
				AddTab (mAdapter.GetView (i), i);
				mPositions.Add (new TabPosition ());
			}

			mTabsCount = ChildCount;
			mPosition = mPager.CurrentItem;
		}

		public void AddTab (View tab, int index)
		{
			if (tab == null)
			{
				return;
			}
			AddView (tab);
			// Tabs share this touch listener, so dragging on a tab also drives the pager.
			tab.SetOnTouchListener (this);
		}

		protected override void OnSizeChanged (int w, int h, int oldw, int oldh)
		{
			if (mOutsideOffset < 0)
			{
				mOutsideOffset = w;
			}

			mWidth = w;
			mCenter = w / 2;
			// The highlight zone is one fifth of the width, e.g. width 1000 gives center 500 and
			// zone 200.
			mHighlightOffset = w / 5;

			if (mPager != null)
			{
				mPosition = mPager.CurrentItem;
			}

			// Passing true snaps every tab to its resting position and requests a layout.
			CalculateNewPositions (true);
		}

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			int maxTabHeight = 0;

			mWidthMeasureSpec = widthMeasureSpec;
			mHeightMeasureSpec = heightMeasureSpec;

			// AtMost with the parent's size lets each tab be as wide or tall as the strip but no
			// larger.
			int childWidthMeasureSpec = MeasureSpec.MakeMeasureSpec (MeasureSpec.GetSize (widthMeasureSpec), MeasureSpecMode.AtMost);
			int childHeightMeasureSpec = MeasureSpec.MakeMeasureSpec (MeasureSpec.GetSize (heightMeasureSpec), MeasureSpecMode.AtMost);

			for (int i = 0; i < mTabsCount; i++)
			{
				View child = GetChildAt (i);

				if (child.Visibility != ViewStates.Gone)
				{
					child.Measure (childWidthMeasureSpec, childHeightMeasureSpec);

					mPositions [i].width = child.MeasuredWidth;
					mPositions [i].height = child.MeasuredHeight;

					maxTabHeight = Math.Max (maxTabHeight, mPositions [i].height);
				}
			}

			// Width is whatever the parent allows, and height is the tallest tab plus vertical
			// padding.
			SetMeasuredDimension
				(ResolveSize (0, widthMeasureSpec)
					, ResolveSize (maxTabHeight + PaddingTop + PaddingBottom, heightMeasureSpec)
				);
		}

		protected override void OnLayout (bool changed, int l, int t, int r, int b)
		{
			// Despite its name, x is the vertical top used for every tab.
			int x = PaddingTop;

			for (int i = 0; i < mTabsCount; i++)
			{
				View tab = GetChildAt (i);
				TabPosition pos = mPositions [i];

				if (tab is ISwipeyTab)
				{
					int tabCenter = (mPositions [i].currentPos + tab.MeasuredWidth / 2);
					int tabOffsetToCenter = Math.Abs (mCenter - tabCenter);

					// Example: width 1000 and a 200-wide tab at currentPos 350 give tab center
					// 450, offset 50, zone 200, percentage 25, so highlight is 75. Any offset
					// beyond 200 gives 0.
					int highlightPercentage = (100 * tabOffsetToCenter / mHighlightOffset);


					((ISwipeyTab)tab).SetHighlightPercentage (
						tabOffsetToCenter <= mHighlightOffset ? 100 - highlightPercentage : 0
					);
				}

				tab.Layout (pos.currentPos, x, pos.currentPos + pos.width, x + pos.height);
			}
		}

		private void CalculateNewPositions (bool layout)
		{
			if (mTabsCount == 0)
			{
				return;
			}

			// Tabs are sorted by distance from page p. Example with 7 tabs and p=3: tab 0 stays
			// off-left, tab 1 is off-left but can enter the left slot, tab 2 is left, tab 3 is
			// center, tab 4 is right, tab 5 is off-right but can enter, and tab 6 stays off-right.
			int p = mPosition;

			for (int i = 0; i < mTabsCount; i++)
			{
				if (i < p - 2)
				{
					AlignLeftOutside (i, false);
				}
				else if (i == p - 2)
				{
					AlignLeftOutside (i, true);
				}
				else if (i == p - 1)
				{
					AlignLeft (i);
				}
				else if (i == p)
				{
					AlignCenter (i);
				}
				else if (i == p + 1)
				{
					AlignRight (i);
				}
				else if (i == p + 2)
				{
					AlignRightOutside (i, true);
				}
				else if (i > p + 2)
				{
					AlignRightOutside (i, false);
				}
			}

			// Overlap is corrected only after every target is computed, because it compares
			// neighbours.
			preventFromOverlapping ();

			if (layout)
			{
				// Snapping currentPos to oldPos discards any in-progress interpolation.
				foreach (TabPosition pos in mPositions)
				{
					pos.currentPos = pos.oldPos;
				}
				RequestLayout ();
			}
		}

		// ----------------------------------
		// -------Tab Positions--------------
		// ----------------------------------

		private int LeftOutside (int position)
		{
			// Example: a tab 150 wide with offset 1000 parks at -1150, fully left of the strip.
			return	 GetChildAt (position).MeasuredWidth * -1 - mOutsideOffset;
		}

		private int Left (int position)
		{
			View tab = GetChildAt (position);
			// Subtracting the left padding lines the tab's content up with the strip edge.
			return 0 - tab.PaddingLeft;
		}

		private int Center (int position)
		{
			int width = GetChildAt (position).MeasuredWidth;
			return mWidth / 2 - width / 2;
		}

		private int Right (int position)
		{
			View tab = GetChildAt (position);
			int width = tab.MeasuredWidth;
			return mWidth - width + tab.PaddingRight;
		}

		private int RightOutside (int position)
		{
			// Unlike LeftOutside, this ignores the tab width, since the tab's left edge is already
			// past the right edge.
			return	 mWidth + mOutsideOffset;
		}

		private void AlignLeftOutside (int position, bool canComeToLeft)
		{
			TabPosition pos = mPositions [position];
			pos.oldPos = LeftOutside (position);
			pos.leftPos = pos.oldPos;
			// Only tab p-2 gets a real rightPos, so moving back one page brings it into the left
			// slot, while farther tabs stay parked.
			pos.rightPos = (canComeToLeft) ? Left (position) : pos.oldPos;
		}

		private void AlignLeft (int position)
		{
			TabPosition pos = mPositions [position];
			pos.leftPos = LeftOutside (position);
			pos.oldPos = Left (position);
			// The left tab leaves off-screen in one direction and moves to center in the other.
			pos.rightPos = Center (position);
		}

		private void AlignCenter (int position)
		{
			TabPosition pos = mPositions [position];
			pos.leftPos = Left (position);
			pos.oldPos = Center (position);
			pos.rightPos = Right (position);
		}

		private void AlignRight (int position)
		{
			TabPosition pos = mPositions [position];
			pos.leftPos = Center (position);
			pos.oldPos = Right (position);
			pos.rightPos = RightOutside (position);
		}

		private void AlignRightOutside (int position, bool canComeToRight)
		{
			TabPosition pos = mPositions [position];
			pos.oldPos = RightOutside (position);
			pos.rightPos = pos.oldPos;
			pos.leftPos = (canComeToRight) ? Right (position) : pos.oldPos;
		}

		private void preventFromOverlapping ()
		{

			int p = mPosition;

			// get tabpositions around the current position
			TabPosition tabFarLeft = (p > 1) ? mPositions [p - 2] : null;
			// Neighbours beyond either end of the strip are null.
			TabPosition tabLeft = (p > 0) ? mPositions [p - 1] : null;
			TabPosition tabCurrent = mPositions [p];
			TabPosition tabRight = (p < mTabsCount - 1) ? mPositions [p + 1] : null;
			TabPosition tabFarRight = (p < mTabsCount - 2) ? mPositions [p + 2] : null;

			// prevent FarLeft from overlapping left
			if (tabFarLeft != null && tabFarLeft.rightPos + tabFarLeft.width >= tabLeft.rightPos)
			{
				tabFarLeft.rightPos = tabLeft.rightPos - tabFarLeft.width;
			}

			// prevent left from overlapping
			if (tabLeft != null)
			{
				if (tabLeft.oldPos + tabLeft.width >= tabCurrent.oldPos)
				{
					// Pushes the left tab so its right edge meets the current tab. Example:
					// current at 400 and left tab 450 wide at 0 gives 0+450>=400, so the left tab
					// moves to -50.
					tabLeft.oldPos = tabCurrent.oldPos - tabLeft.width;
				}

				if (tabCurrent.rightPos <= tabLeft.rightPos + tabLeft.width)
				{
					tabCurrent.rightPos = tabLeft.rightPos + tabLeft.width;
				}
			}

			// prevent right from overlapping
			if (tabRight != null)
			{
				if (tabRight.oldPos <= tabCurrent.oldPos + tabCurrent.width)
				{
					tabRight.oldPos = tabCurrent.oldPos + tabCurrent.width;
				}

				if (tabCurrent.leftPos + tabCurrent.width >= tabRight.leftPos)
				{
					tabCurrent.leftPos = tabRight.leftPos - tabCurrent.width;
				}
			}

			// prevent FarRight from overlapping right
			if (tabFarRight != null && tabFarRight.leftPos <= tabRight.leftPos + tabRight.width)
			{
				tabFarRight.leftPos = tabRight.leftPos + tabRight.width;
			}
		}

		// -------------------------------------
		// --------Implemented Methods----------
		// -------------------------------------

		public void OnPageScrollStateChanged (int state)
		{
		}

		public void OnPageScrolled (int position, float positionOffset, int positionOffsetPixels)
		{
			Direction direction = Direction.None;

			// The pager reports the leftmost visible page; a change of page recomputes every
			// target and snaps tabs to rest.
			if (position != mPosition)
			{
				mPosition = position;
				CalculateNewPositions (true);
			}

			// Pixel scroll where the current page rests; comparing it with ScrollX gives the drag
			// direction, and an exact match means Direction.None.
			int scrollPosition = mPosition * (mPager.Width + mPager.PageMargin);

			if (mPager.ScrollX < scrollPosition)
			{
				direction = Direction.Left;
			}
			else if (mPager.ScrollX > scrollPosition)
			{
				direction = Direction.Right;
			}

			float positionDelta = 0;

			if (direction == Direction.Left)
			{
				positionDelta = 1 - positionOffset;
			}
			else if (direction == Direction.Right)
			{
				positionDelta = positionOffset;
			}

			for (int i = 0; i < mTabsCount; i++)
			{
				TabPosition pos = mPositions [i];

				float left = pos.oldPos;
				float right = 0f;

				if (direction == Direction.Left)
				{
					right = pos.rightPos;
				}
				else if (direction == Direction.Right)
				{
					right = pos.leftPos;
				}
				else
				{
					right = pos.oldPos;
				}

				if (right != left)
				{
					// Linear interpolation from rest toward the target, e.g. oldPos 100, target
					// 500 and delta 0.25 give 200. Tabs whose target equals their rest keep their
					// previous currentPos.
					pos.currentPos = (int)(left + (right * positionDelta - left * positionDelta));
				}
			}

			RequestLayout ();
		}

		public void OnPageSelected (int position)
		{
		}

		public bool OnTouch (View v, MotionEvent e)
		{
			float x = e.RawX;

			switch (e.Action)
			{
				case MotionEventActions.Down:
					mDragX = x;
					
					// A finger down anywhere on the strip starts a fake drag, which later moves
					// feed.
					mPager.BeginFakeDrag ();
					break;

				case MotionEventActions.Move:
					if (mPager.IsFakeDragging)
					{
						// This passes x - mDragX, e.g. moving the finger 30px right passes +30.
						// Resetting mDragX makes each move pass only its own increment.
						mPager.FakeDragBy ((mDragX - x) * -1);
						mDragX = x;
					}
					break;

				case MotionEventActions.Up:
				case MotionEventActions.Cancel:
					if (mPager.IsFakeDragging)
					{
						mPager.EndFakeDrag ();
					}
					break;
			}


			// The strip itself always reports the touch as handled, while a tab's result comes
			// from this view's own OnTouchEvent.
			return v.Equals(this) || OnTouchEvent(e);
		}
	}
}
