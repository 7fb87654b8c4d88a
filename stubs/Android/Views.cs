// Stand-in for Android.Views: a plain view tree (ids, visibility, enabled, clicks, touch, measure and
// layout, scrolling), the window's flags, and LayoutInflater building views from the app's
// Resources/layout XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum Keycode { Back = 4, Menu = 82, VolumeUp = 24, VolumeDown = 25 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }
    public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = unchecked((int)0x80000000) }
    public enum WindowFeatures { NoTitle = 1 }
    [Flags] public enum GravityFlags { NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, Center = 17, Start = 8388611, End = 8388613 }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80, Fullscreen = 0x400, ShowWhenLocked = 0x80000, DismissKeyguard = 0x400000, TurnScreenOn = 0x200000
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
        public bool RequestFeature(WindowFeatures feature) => true;
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(Keycode code) { KeyCode = code; }
        public Keycode KeyCode { get; }
        /// <summary>
        /// Always 0 in this stub, while Android counts the repeats of a held key.
        /// </summary>
        public int RepeatCount => 0;
    }

    public class MotionEvent : Java.Lang.Object
    {
        private MotionEvent(MotionEventActions action, float x, float y) { Action = action; RawX = x; RawY = y; }
        public MotionEventActions Action { get; }
        public float RawX { get; }
        public float RawY { get; }
        /// <summary>
        /// X and Y are the raw screen values in this stub, while Android gives them relative to the
        /// view that receives the event.
        /// </summary>
        public float GetX() => RawX;
        public float GetY() => RawY;
        /// <summary>
        /// The times and meta state are dropped in this stub, while Android stores them on the
        /// event.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new MotionEvent(action, x, y);
    }

    public static class MeasureSpec
    {
        public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
        public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
        public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
    }

    public interface IViewParent { }

    public interface IMenuItem
    {
        int ItemId { get; }
        string TitleFormatted { get; }
    }

    public class View : Java.Lang.Object
    {
        private ViewStates _visibility;
        private IOnTouchListener _touchListener;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { Attributes = attrs; }
        public View(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs) { }
        public View(IntPtr handle, JniHandleOwnership transfer) { }

        public Context Context { get; }
        public IAttributeSet Attributes { get; }
        public int Id { get; set; } = -1;
        public object Tag { get; set; }
        public IViewParent Parent { get; internal set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool HorizontalFadingEdgeEnabled { get; set; }
        public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.Content.Res.Resources.Instance;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        /// <summary>The drawable or colour last set as background (a resource name or #colour).</summary>
        public string Background { get; private set; }

        public virtual ViewStates Visibility
        {
            get => _visibility;
            set => _visibility = value;
        }

        /// <summary>Shown when it and all its parents are visible.</summary>
        public bool IsShown => Visibility == ViewStates.Visible && (!(Parent is View p) || p.IsShown);

        public event EventHandler Click;
        public event EventHandler<TouchEventArgs> Touch;

        /// <summary>A tap: the click handlers run only while the view is enabled.</summary>
        public virtual bool PerformClick()
        {
            // This stub refuses clicks on a disabled view, while Android's PerformClick calls the
            // click listener whether or not the view is enabled.
            if (!Enabled) return false;
            OnClickPerformed();
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        internal virtual void OnClickPerformed() { }

        /// <summary>
        /// A view without an id has Id -1, so a search for -1 matches it in this stub, while
        /// Android returns null for that id.
        /// </summary>
        public virtual View FindViewById(int id) => Id == id ? this : null;
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void SetBackgroundResource(int resId) => Background = Resources.Lookup(resId)?.name ?? resId.ToString();
        public void SetBackgroundColor(Android.Graphics.Color color) => Background = color.ToString();

        public void SetOnTouchListener(IOnTouchListener listener) => _touchListener = listener;

        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (_touchListener != null && _touchListener.OnTouch(this, e)) return true;
            if (Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled) return true;
            }
            return OnTouchEvent(e);
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        // measuring, layout and scrolling, kept as plain numbers

        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public int ScrollX { get; private set; }
        public int ScrollY { get; private set; }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom;
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        public static int ResolveSize(int size, int measureSpec)
        {
            var specSize = MeasureSpec.GetSize(measureSpec);
            switch (MeasureSpec.GetMode(measureSpec))
            {
                case MeasureSpecMode.AtMost: return Math.Min(size, specSize);
                case MeasureSpecMode.Exactly: return specSize;
                default: return size;
            }
        }

        public void Layout(int l, int t, int r, int b)
        {
            var changed = l != Left || t != Top || r != Right || b != Bottom;
            var oldWidth = Width;
            var oldHeight = Height;
            Left = l; Top = t; Right = r; Bottom = b;
            // A move with no change of size still calls OnSizeChanged in this stub, while Android
            // calls it only when width or height differs.
            if (changed) OnSizeChanged(Width, Height, oldWidth, oldHeight);
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        /// <summary>
        /// These do nothing in this stub, while Android schedules a new layout pass or a redraw.
        /// </summary>
        public void RequestLayout() { }
        public void Invalidate() { }
        public void SetWillNotDraw(bool willNotDraw) { }
        public void SetFadingEdgeLength(int length) { }
        // Read when Android draws the fading edges; nothing is drawn here.
        protected virtual float LeftFadingEdgeStrength => 0f;
        protected virtual float RightFadingEdgeStrength => 0f;

        public virtual void ScrollTo(int x, int y)
        {
            if (x == ScrollX && y == ScrollY) return;
            var oldX = ScrollX;
            var oldY = ScrollY;
            ScrollX = x;
            ScrollY = y;
            OnScrollChanged(x, y, oldX, oldY);
        }

        public void ScrollBy(int x, int y) => ScrollTo(ScrollX + x, ScrollY + y);

        protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt) { }
    }

    public class ViewGroup : View, IViewParent
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public int ChildCount => _children.Count;
        public IReadOnlyList<View> Children => _children;
        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        public virtual void AddView(View child) => AddView(child, child.LayoutParameters);
        /// <summary>A view that is already this group's child stays where it is.</summary>
        public virtual void AddView(View child, LayoutParams lp)
        {
            // Adding a view to its own parent again is silently ignored in this stub, while
            // Android throws the same IllegalStateException as for any child that already has a
            // parent.
            if (child.Parent == this) return;
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent.");
            child.LayoutParameters = lp;
            child.Parent = this;
            _children.Add(child);
        }

        public virtual void RemoveView(View child)
        {
            if (_children.Remove(child)) child.Parent = null;
        }

        public virtual void RemoveAllViews()
        {
            foreach (var child in _children) child.Parent = null;
            _children.Clear();
        }

        public override View FindViewById(int id)
        {
            if (Id == id) return this;
            foreach (var child in _children)
            {
                var found = child.FindViewById(id);
                if (found != null) return found;
            }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    /// <summary>
    /// Builds views from Resources/layout/NAME.xml: Android widgets by name, other classes by their
    /// full name or [Register] name, &lt;fragment&gt; tags through the activity's fragment manager.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        public LayoutInflater(Context context) { Context = context; }

        public Context Context { get; }

        public static LayoutInflater From(Context context) => context is App.Activity a ? a.LayoutInflater : new LayoutInflater(context);
        public static LayoutInflater FromContext(Context context) => From(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var res = Android.Content.Res.Resources.Instance.Lookup(resource);
            if (res == null || res.Value.kind != "layout")
                throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{resource:x}");
            var file = Path.Combine(Phone.AppDir ?? "", "Resources", "layout", res.Value.name + ".xml");
            var view = Create(XDocument.Load(file).Root, root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        private View Create(XElement element, ViewGroup parent)
        {
            var attrs = new XmlAttributeSet(element);
            if (element.Name.LocalName == "fragment")
                return FragmentHost?.Invoke(attrs.Get("name") ?? attrs.Get("class"), attrs.Id, parent)
                    ?? throw new InvalidOperationException("<fragment> needs an activity that hosts fragments");

            var type = FindViewType(element.Name.LocalName)
                ?? throw new InvalidOperationException($"Binary XML: error inflating class {element.Name.LocalName}");
            var view = (View)Activator.CreateInstance(type, Context, attrs);
            view.Id = attrs.Id;
            Apply(view, attrs);
            if (view is ViewGroup group)
                foreach (var child in element.Elements())
                    group.AddView(Create(child, group));
            return view;
        }

        /// <summary>Set by an activity that hosts fragments: creates the fragment and returns its view.</summary>
        internal Func<string, int, ViewGroup, View> FragmentHost { get; set; }

        private static void Apply(View view, XmlAttributeSet attrs)
        {
            var visibility = attrs.Get("visibility");
            if (visibility == "gone") view.Visibility = ViewStates.Gone;
            if (visibility == "invisible") view.Visibility = ViewStates.Invisible;
            if (attrs.Get("enabled") == "false") view.Enabled = false;
            if (view is Android.Widget.TextView text)
            {
                if (attrs.Get("text") != null) text.Text = Android.Content.Res.Resources.Instance.Resolve(attrs.Get("text"));
                if (attrs.Get("hint") != null) text.Hint = Android.Content.Res.Resources.Instance.Resolve(attrs.Get("hint"));
            }
            if (view is Android.Widget.CompoundButton button && attrs.Get("checked") == "true") button.Checked = true;
        }

        private static Type FindViewType(string name)
        {
            var stubs = typeof(View).Assembly;
            if (!name.Contains("."))
                return stubs.GetType("Android.Widget." + name) ?? stubs.GetType("Android.Views." + name);
            var app = Phone.AppAssembly?.GetTypes() ?? Array.Empty<Type>();
            return app.FirstOrDefault(t => t.FullName == name)
                ?? app.Concat(stubs.GetTypes()).FirstOrDefault(t => t.GetCustomAttribute<RegisterAttribute>()?.Name?.Replace('/', '.') == name)
                ?? stubs.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, name.Replace("com.google.android.", "android."), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A layout element's attributes, by local name (android:id → "id").</summary>
    public class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        private readonly Dictionary<string, string> _values;

        public XmlAttributeSet(XElement element)
        {
            _values = element.Attributes().GroupBy(a => a.Name.LocalName).ToDictionary(g => g.Key, g => g.First().Value);
        }

        public string Get(string name) => _values.TryGetValue(name, out var v) ? v : null;

        public int Id
        {
            get
            {
                var id = Get("id");
                return id == null ? -1 : Android.Content.Res.Resources.Instance.GetIdentifier(id.Substring(id.IndexOf('/') + 1), "id");
            }
        }
    }
}
