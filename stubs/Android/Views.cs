// Stand-in for Android views and widgets (Android.Views, Android.Widget, Android.Text,
// Android.Views.InputMethods): views keep their text, visibility, state and handlers; a view looked
// up by id is made on first use and kept, as inflating its layout would have made it.

namespace Android.Text
{
    [Flags]
    public enum InputTypes { Null = 0, ClassText = 1, TextVariationPassword = 0x80, TextVariationVisiblePassword = 0x90, TextVariationWebPassword = 0xe0, MaskVariation = 0xff0 }

    public sealed class TextChangedEventArgs : EventArgs { }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum WindowManagerFlags { Secure = 0x2000 }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public sealed class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; }
        public MotionEvent(MotionEventActions action) => Action = action;
    }

    public sealed class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    }

    public class View : Java.Lang.Object
    {
        private readonly Dictionary<int, View> _byId = new();

        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public int PaddingTop { get; private set; }
        public int PaddingBottom { get; private set; }
        public ViewGroup.LayoutParams? LayoutParameters { get; set; } = new();

        public event EventHandler? Click;

        /// <summary>Raises Click as a tap would.</summary>
        public bool PerformClick() { Click?.Invoke(this, EventArgs.Empty); return Click != null; }

        public bool RequestFocus() => true;
        public void RequestLayout() { }
        public void SetPadding(int left, int top, int right, int bottom) { PaddingTop = top; PaddingBottom = bottom; }

        public T? FindViewById<T>(int id) where T : View
        {
            if (!_byId.TryGetValue(id, out var v)) _byId[id] = v = (View)Activator.CreateInstance(typeof(T))!;
            return v as T;
        }
    }

    public class ViewGroup : View
    {
        public class LayoutParams : Java.Lang.Object
        {
            public int Height { get; set; }
        }
    }

    /// <summary>Inflating gives a view group whose child views are found by id.</summary>
    public sealed class LayoutInflater : Java.Lang.Object
    {
        public static LayoutInflater? From(Android.Content.Context? context) => new();
        public View? Inflate(int resource, ViewGroup? root, bool attachToRoot) => new ViewGroup();
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        private string? _text;

        public string? Text
        {
            get => _text;
            set { _text = value; TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs()); }
        }
        public string? Hint { get; set; }

        public event EventHandler<Android.Text.TextChangedEventArgs>? TextChanged;
        public event EventHandler<EditorActionEventArgs>? EditorAction;

        /// <summary>Raises EditorAction as the keyboard's action key would; true when handled.</summary>
        public bool OnEditorAction(Android.Views.InputMethods.ImeAction action)
        {
            var e = new EditorActionEventArgs(action);
            EditorAction?.Invoke(this, e);
            return e.Handled;
        }

        public sealed class EditorActionEventArgs : EventArgs
        {
            public Android.Views.InputMethods.ImeAction ActionId { get; }
            public bool Handled { get; set; } = true;
            public EditorActionEventArgs(Android.Views.InputMethods.ImeAction actionId) => ActionId = actionId;
        }
    }

    public class EditText : TextView
    {
        public Android.Content.Res.ColorStateList? BackgroundTintList { get; set; }
    }

    public class Button : TextView { }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public void NotifyDataSetChanged() { }
        public abstract int Count { get; }
        public abstract Java.Lang.Object? GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View? convertView, ViewGroup? parent);
    }

    public class AdapterView : ViewGroup
    {
        public sealed class ItemClickEventArgs : EventArgs
        {
            public int Position { get; }
            public ItemClickEventArgs(int position) => Position = position;
        }
    }

    public class ListView : AdapterView
    {
        public BaseAdapter? Adapter { get; set; }
        public event EventHandler<ItemClickEventArgs>? ItemClick;

        /// <summary>Raises ItemClick as a tap on that row would.</summary>
        public void PerformItemClick(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs(position));
    }

    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>Shows its text where the device would: here the console.</summary>
    public sealed class Toast : Java.Lang.Object
    {
        public string Text { get; }
        private Toast(string text) => Text = text;
        public static Toast? MakeText(Android.Content.Context? context, string? text, ToastLength duration) => new(text ?? "");
        public void Show() => Console.WriteLine($"[android toast] {Text}");
    }

    /// <summary>A layout for another process to show, and the changes applied to its views.</summary>
    public sealed class RemoteViews : Java.Lang.Object
    {
        public string? PackageName { get; }
        public Dictionary<int, ViewStates> Visibility { get; } = new();

        public RemoteViews(string? packageName, int layoutId) => PackageName = packageName;
        public void SetTextViewText(int viewId, string? text) { }
        public void SetViewVisibility(int viewId, ViewStates visibility) => Visibility[viewId] = visibility;
    }
}
