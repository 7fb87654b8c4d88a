// Stand-in for Android.Widget: text, buttons, check boxes, radio groups, images, lists with their
// adapters, layouts, the number picker and toasts, as plain objects whose state the phone shows.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }
    public enum LayoutRules { CenterInParent = 13, AlignParentBottom = 12 }

    public class TextView : View
    {
        private string _text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        /// <summary>Setting the text raises TextChanged and AfterTextChanged, as Android does.</summary>
        public virtual string Text
        {
            get => _text;
            set
            {
                var text = value ?? "";
                _text = text;
                TextChanged?.Invoke(this, new TextChangedEventArgs(text));
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new SpannableStringBuilder(text)));
            }
        }

        public string Hint { get; set; }
        public Android.Graphics.Color? TextColor { get; private set; }
        public void SetText(int resId) => Text = Context.GetString(resId);
        public void SetTextColor(Android.Graphics.Color color) => TextColor = color;

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
    }

    /// <summary>
    /// These args carry only the new text, while Xamarin's TextChangedEventArgs also gives Start,
    /// BeforeCount and AfterCount for the changed span.
    /// </summary>
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text) { Text = text; }
        public IEnumerable<char> Text { get; }
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
        public IEditable Editable { get; }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class CompoundButton : Button
    {
        private bool _checked;

        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>CheckedChange is raised on a change of Checked only.</summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                OnCheckedChanged();
            }
        }

        internal virtual void OnCheckedChanged() { }

        internal override void OnClickPerformed() => Checked = !Checked;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>A tap only checks a radio button; its group unchecks the others.</summary>
        internal override void OnClickPerformed() => Checked = true;

        internal override void OnCheckedChanged()
        {
            if (Checked && Parent is RadioGroup group) group.OnChildChecked(this);
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context) { }
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int CheckedRadioButtonId => Children.OfType<RadioButton>().FirstOrDefault(r => r.Checked)?.Id ?? -1;

        /// <summary>
        /// Check goes through PerformClick, so the button's Click handlers also run, unlike
        /// Android's check, which only sets the checked state. An id that finds no radio button
        /// changes nothing, whereas Android's check(-1) clears the group.
        /// </summary>
        public void Check(int id) => (FindViewById(id) as RadioButton)?.PerformClick();

        internal void OnChildChecked(RadioButton button)
        {
            foreach (var other in Children.OfType<RadioButton>().Where(r => r != button)) other.Checked = false;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(button.Id));
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }
            public int CheckedId { get; }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public List<LayoutRules> Rules { get; } = new List<LayoutRules>();
            public void AddRule(LayoutRules verb) => Rules.Add(verb);
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ScrollView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>The drawable's resource name and the colour filter, as the phone shows them.</summary>
        public string Image { get; private set; }
        public Android.Graphics.Color? ColorFilter { get; private set; }

        public void SetImageResource(int resId) => Image = Resources.Lookup(resId)?.name;
        public void SetColorFilter(Android.Graphics.Color color) => ColorFilter = color;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class NumberPicker : LinearLayout
    {
        private int _value;

        public NumberPicker(Context context) : base(context) { }
        public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>
        /// Setting MinValue or MaxValue leaves Value where it is here, while Android moves the
        /// current value into the new range.
        /// </summary>
        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        /// <summary>Kept within MinValue..MaxValue, as Android clamps it.</summary>
        public int Value
        {
            get => _value;
            set => _value = Math.Max(MinValue, Math.Min(MaxValue, value));
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    /// <summary>Rows are the adapter's views, rebuilt when it is set or notifies a change.</summary>
    public class ListView : ViewGroup
    {
        private BaseAdapter _adapter;

        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter != null) _adapter.Changed -= Refresh;
                _adapter = value;
                if (_adapter != null) _adapter.Changed += Refresh;
                Refresh();
            }
        }

        private void Refresh()
        {
            RemoveAllViews();
            if (_adapter == null) return;
            for (var i = 0; i < _adapter.Count; i++)
            {
                // Each row is built with a null convertView on every refresh, so an adapter's
                // recycling branch never runs here, while Android's ListView hands back scrapped
                // rows for reuse.
                var row = _adapter.GetView(i, null, this);
                if (row.Parent is ViewGroup parent) parent.RemoveView(row);
                AddView(row);
            }
        }
    }

    /// <summary>A toast: printed, and kept as the last one shown.</summary>
    public class Toast : Java.Lang.Object
    {
        private Toast(string text) { Text = text; }
        public string Text { get; }
        public static Toast Last { get; private set; }

        /// <summary>
        /// The duration is ignored: Show prints the text and keeps the toast as Last straight away,
        /// and nothing is timed as it is on Android.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId));

        public void Show()
        {
            Last = this;
            Phone.Print($"[toast] {Text}");
        }
    }
}
