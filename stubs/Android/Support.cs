// Stand-in for the Android support libraries (Xamarin.Android.Support.*): fragments and their
// manager, AppCompatActivity with its action bar, ViewPager, DrawerLayout, NavigationView with its
// menu, Toolbar, RecyclerView, TextInputLayout, and the Compat helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;

    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public View View { get; internal set; }
        public int Id { get; internal set; }
        public string Tag { get; internal set; }
        public bool IsAdded => Activity != null;
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Instance;
        public FragmentManager FragmentManager => Activity?.SupportFragmentManager;

        public string GetString(int resId) => Resources.GetString(resId);

        public virtual void OnAttach(Context context) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }

        internal View PerformCreate(FragmentActivity activity, ViewGroup container)
        {
            Activity = activity;
            OnAttach(activity);
            OnCreate(null);
            View = OnCreateView(activity.LayoutInflater, container, null);
            if (View != null) OnViewCreated(View, null);
            return View;
        }
    }

    public partial class FragmentManager : Java.Lang.Object
    {
        internal List<Fragment> Fragments { get; } = new List<Fragment>();
        public Fragment FindFragmentById(int id) => Fragments.FirstOrDefault(f => f.Id == id);
        public Fragment FindFragmentByTag(string tag) => Fragments.FirstOrDefault(f => f.Tag == tag);
    }

    /// <summary>Shown as a dialog over its activity; its view comes from OnCreateView.</summary>
    public class DialogFragment : Fragment
    {
        public Dialog Dialog { get; private set; }

        public void Show(FragmentManager manager, string tag)
        {
            var activity = manager.Owner;
            Tag = tag;
            Dialog = new FragmentDialog(activity, this);
            manager.Fragments.Add(this);
            Dialog.View = PerformCreate(activity, null);
            Dialog.Show();
        }

        public void Dismiss()
        {
            Dialog?.Dismiss();
            FragmentManager?.Fragments.Remove(this);
        }

        internal class FragmentDialog : Dialog
        {
            public FragmentDialog(Context context, DialogFragment fragment) : base(context) { Fragment = fragment; }
            public DialogFragment Fragment { get; }
        }
    }

    public class FragmentActivity : Activity
    {
        private FragmentManager _fragments;

        public FragmentManager SupportFragmentManager => _fragments ?? (_fragments = new FragmentManager { Owner = this });

        public override LayoutInflater LayoutInflater
        {
            get
            {
                var inflater = base.LayoutInflater;
                inflater.FragmentHost = HostFragment;
                return inflater;
            }
        }

        /// <summary>A &lt;fragment&gt; tag: the fragment is created, registered under the tag's id, and its view returned.</summary>
        private View HostFragment(string className, int id, ViewGroup parent)
        {
            var type = Runtime.Phone.FindAppType(className) ?? throw new InvalidOperationException("No fragment class " + className);
            var fragment = (Fragment)Activator.CreateInstance(type);
            fragment.Id = id;
            SupportFragmentManager.Fragments.Add(fragment);
            // As the support library does for fragments from a layout, OnCreateView gets no container.
            var view = fragment.PerformCreate(this, null);
            if (view != null && view.Id == -1) view.Id = id;
            return view;
        }

        internal override void OnCreated()
        {
            foreach (var fragment in SupportFragmentManager.Fragments.ToList()) fragment.OnActivityCreated(null);
        }
    }

    public class NotificationCompat
    {
        public const int PriorityDefault = 0;
        public const int PriorityHigh = 1;

        public class Builder : Java.Lang.Object
        {
            private readonly Notification _notification = new Notification();
            public Builder(Context context) { }
            public Builder(Context context, string channelId) { _notification.ChannelId = channelId; }
            /// <summary>
            /// The icon is ignored in this stub, while the support library's builder stores it as
            /// the notification's small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetContentText(string text) { _notification.Text = text; return this; }
            /// <summary>
            /// The priority is ignored in this stub, while the support library records it on the
            /// notification.
            /// </summary>
            public Builder SetPriority(int priority) => this;
            /// <summary>
            /// The flag is ignored in this stub, while the support library sets auto-cancel so a
            /// tap on the notification removes it.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetOngoing(bool ongoing) { _notification.Ongoing = ongoing; return this; }
            public Builder SetChannelId(string channelId) { _notification.ChannelId = channelId; return this; }
            public Notification Build() => _notification;
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        private readonly NotificationManager _manager;
        private NotificationManagerCompat(NotificationManager manager) { _manager = manager; }
        public static NotificationManagerCompat From(Context context) =>
            new NotificationManagerCompat((NotificationManager)context.GetSystemService(Context.NotificationService));
        public void Notify(int id, Notification notification) => _manager.Notify(id, notification);
        public void Cancel(int id) => _manager.Cancel(id);
    }

    public class ActivityCompat : Java.Lang.Object
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            activity.RequestPermissions(permissions, requestCode);
    }
}

namespace Android.Support.V4.App
{
    public partial class FragmentManager
    {
        internal FragmentActivity Owner { get; set; }
    }
}

namespace Android.Support.V4.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id).ToArgb();

        public static void StartForegroundService(Context context, Intent intent) => context.StartForegroundService(intent);
    }
}

namespace Android.Support.V4.View
{
    public static class GravityCompat
    {
        public const int Start = 8388611;
        public const int End = 8388613;
    }

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public const int PositionNone = -2;
        public const int PositionUnchanged = -1;
        public abstract int Count { get; }
        public virtual int GetItemPosition(Java.Lang.Object obj) => PositionUnchanged;
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => null;
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object obj) { }
        public abstract bool IsViewFromObject(Android.Views.View view, Java.Lang.Object obj);
        /// <summary>
        /// This does nothing in this stub, while the support library makes the ViewPager recheck
        /// its items and repopulate, so pages added after Adapter is set are never instantiated
        /// here.
        /// </summary>
        public void NotifyDataSetChanged() { }
    }

    /// <summary>Pages come from its adapter; the phone shows the current one.</summary>
    public class ViewPager : ViewGroup
    {
        private PagerAdapter _adapter;
        private readonly Dictionary<int, Java.Lang.Object> _items = new Dictionary<int, Java.Lang.Object>();
        private IOnPageChangeListener _listener;

        public ViewPager(Context context) : base(context) { }
        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int CurrentItem { get; private set; }
        public int PageMargin { get; set; }

        public PagerAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter != null)
                    foreach (var item in _items) _adapter.DestroyItem(this, item.Key, item.Value);
                _items.Clear();
                _adapter = value;
                Populate();
            }
        }

        private void Populate()
        {
            if (_adapter == null) return;
            for (var i = 0; i < _adapter.Count; i++)
                if (!_items.ContainsKey(i)) _items[i] = _adapter.InstantiateItem(this, i);
        }

        /// <summary>Whether a child is the page shown now.</summary>
        public bool IsCurrentPage(Android.Views.View child) =>
            _adapter != null && _items.TryGetValue(CurrentItem, out var item) && _adapter.IsViewFromObject(child, item);

        public void SetCurrentItem(int item, bool smoothScroll)
        {
            // An out-of-range item is ignored in this stub, while the support library's ViewPager
            // clamps it to the first or last page.
            if (_adapter == null || item < 0 || item >= _adapter.Count) return;
            var changed = item != CurrentItem;
            CurrentItem = item;
            if (changed) _listener?.OnPageSelected(item);
        }

        public void SetOnPageChangeListener(IOnPageChangeListener listener) => _listener = listener;
        /// <summary>
        /// This stub keeps one listener, so each call replaces the last one, while the support
        /// library adds the listener to a list and notifies all of them.
        /// </summary>
        public void AddOnPageChangeListener(IOnPageChangeListener listener) => _listener = listener;

        public bool IsFakeDragging { get; private set; }

        public bool BeginFakeDrag()
        {
            IsFakeDragging = true;
            _listener?.OnPageScrollStateChanged(1);
            return true;
        }

        /// <summary>Moves the pages as a finger drag by xOffset pixels would, reporting each scroll.</summary>
        public void FakeDragBy(float xOffset)
        {
            var page = Width + PageMargin;
            var max = Math.Max(0, ((_adapter?.Count ?? 1) - 1) * page);
            ScrollTo(Math.Max(0, Math.Min(max, ScrollX - (int)xOffset)), ScrollY);
            if (page <= 0) return;
            var position = ScrollX / page;
            _listener?.OnPageScrolled(position, (float)(ScrollX - position * page) / page, ScrollX - position * page);
        }

        /// <summary>Settles on the nearest page.</summary>
        public void EndFakeDrag()
        {
            IsFakeDragging = false;
            var page = Width + PageMargin;
            var item = page <= 0 ? CurrentItem : (int)Math.Round((double)ScrollX / page);
            ScrollTo(item * page, ScrollY);
            _listener?.OnPageScrolled(item, 0, 0);
            SetCurrentItem(item, true);
            _listener?.OnPageScrollStateChanged(0);
        }

        /// <summary>
        /// Touches are never handled in this stub, so a swipe does not change the page, unlike the
        /// support library's ViewPager, which drags and flings between pages.
        /// </summary>
        public virtual bool OnInterceptTouchEvent(MotionEvent e) => false;
        public override bool OnTouchEvent(MotionEvent e) => false;

        public interface IOnPageChangeListener
        {
            void OnPageScrollStateChanged(int state);
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageSelected(int position);
        }
    }
}

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public DrawerLayout(Context context) : base(context) { }
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool Open { get; private set; }
        /// <summary>
        /// Gravity is ignored in this stub: one flag stands for every drawer, while the support
        /// library opens only the drawer at that edge.
        /// </summary>
        public void OpenDrawer(int gravity) => Open = true;
        public void CloseDrawer(int gravity) => Open = false;
        /// <summary>
        /// Gravity is ignored in this stub, so any drawer reports the single shared flag, while the
        /// support library checks the drawer at that edge.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => Open;
    }
}

namespace Android.Support.Design.Widget
{
    /// <summary>The drawer's menu, read from the layout's app:menu resource.</summary>
    public class NavigationView : FrameLayout
    {
        private IOnNavigationItemSelectedListener _listener;

        public NavigationView(Context context) : base(context) { }

        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var menu = (attrs as XmlAttributeSet)?.Get("menu");
            var file = menu == null ? null : Path.Combine(Runtime.Phone.AppDir ?? "", "Resources", "menu", menu.Substring(menu.IndexOf('/') + 1) + ".xml");
            if (file != null && File.Exists(file))
                foreach (var item in XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "item"))
                {
                    var id = item.Attributes().First(a => a.Name.LocalName == "id").Value;
                    var title = item.Attributes().FirstOrDefault(a => a.Name.LocalName == "title")?.Value;
                    Items.Add(new MenuItem(Resources.GetIdentifier(id.Substring(id.IndexOf('/') + 1), "id"), Resources.Resolve(title)));
                }
        }

        public List<IMenuItem> Items { get; } = new List<IMenuItem>();

        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) => _listener = listener;

        /// <summary>A tap on a menu item.</summary>
        public bool Select(int itemId)
        {
            var item = Items.FirstOrDefault(i => i.ItemId == itemId);
            return item != null && _listener != null && _listener.OnNavigationItemSelected(item);
        }

        public interface IOnNavigationItemSelectedListener
        {
            bool OnNavigationItemSelected(IMenuItem menuItem);
        }

        private class MenuItem : Java.Lang.Object, IMenuItem
        {
            public MenuItem(int id, string title) { ItemId = id; TitleFormatted = title; }
            public int ItemId { get; }
            public string TitleFormatted { get; }
        }
    }

    /// <summary>Wraps a text field and shows its error text.</summary>
    public class TextInputLayout : LinearLayout
    {
        public TextInputLayout(Context context) : base(context) { }
        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool ErrorEnabled { get; set; }
        public string Error { get; set; }
    }
}

namespace Android.Support.V7.App
{
    public class ActionBar : Java.Lang.Object
    {
        private readonly V7.Widget.Toolbar _toolbar;
        internal ActionBar(V7.Widget.Toolbar toolbar) { _toolbar = toolbar; }
        public bool HomeAsUp { get; private set; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;
        public void SetHomeAsUpIndicator(int resId) => _toolbar.SetNavigationIcon(resId);
    }

    public class AppCompatActivity : Support.V4.App.FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }
        public void SetSupportActionBar(V7.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar(toolbar);
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public string Title { get; set; }
        public string NavigationIcon { get; private set; }
        public Android.Graphics.Color? TitleTextColor { get; private set; }

        public void SetTitleTextColor(Android.Graphics.Color color) => TitleTextColor = color;
        public void SetNavigationIcon(int resId) => NavigationIcon = Resources.Lookup(resId)?.name;
        public bool HideOverflowMenu() => true;

        public event EventHandler<NavigationClickEventArgs> NavigationClick;

        /// <summary>A tap on the navigation icon.</summary>
        public void PerformNavigationClick() => NavigationClick?.Invoke(this, new NavigationClickEventArgs());

        public class NavigationClickEventArgs : EventArgs { }
    }

    /// <summary>Rows are the adapter's view holders, rebuilt when it is set or notifies a change.</summary>
    public class RecyclerView : ViewGroup
    {
        private Adapter _adapter;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public LayoutManager GetLayoutManager() => _layoutManager;
        private LayoutManager _layoutManager;
        public void SetLayoutManager(LayoutManager layout) => _layoutManager = layout;

        public Adapter GetAdapter() => _adapter;

        public void SetAdapter(Adapter adapter)
        {
            if (_adapter != null) _adapter.Changed -= Refresh;
            _adapter = adapter;
            if (_adapter != null) _adapter.Changed += Refresh;
            Refresh();
        }

        private void Refresh()
        {
            RemoveAllViews();
            if (_adapter == null) return;
            // This stub builds and binds a row for every item at once, while the library only
            // creates holders for visible rows and recycles them.
            for (var i = 0; i < _adapter.ItemCount; i++)
            {
                // The view type is always 0 in this stub, while the library passes the adapter's
                // GetItemViewType for the position.
                var holder = _adapter.OnCreateViewHolder(this, 0);
                _adapter.OnBindViewHolder(holder, i);
                AddView(holder.ItemView);
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal event Action Changed;
            public abstract int ItemCount { get; }
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public void NotifyDataSetChanged() => Changed?.Invoke();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(Android.Views.View itemView) { ItemView = itemView; }
            public Android.Views.View ItemView { get; }
        }

        public abstract class LayoutManager : Java.Lang.Object { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Vertical = 1;
        public const int Horizontal = 0;
        public LinearLayoutManager(Context context) { }
        /// <summary>
        /// Orientation and reverse layout are ignored in this stub, while the library lays rows out
        /// in that direction and order.
        /// </summary>
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { }
    }
}
