// Stand-in for the Android autofill framework (Android.Views.Autofill, Android.App.Assist,
// Android.Service.Autofill): the request's view structure can be built by the host or a test,
// callbacks record what they receive and builders keep what is read back.
using Android.Content;
using Android.Views.Autofill;
using Android.Widget;

namespace Android.Views.Autofill
{
    public enum AutofillType { None = 0, Text = 1, Toggle = 2, List = 3, Date = 4 }

    public sealed class AutofillId : Java.Lang.Object, Android.OS.IParcelable
    {
        private static int _next;
        public int Id { get; } = Interlocked.Increment(ref _next);
    }

    public sealed class AutofillValue : Java.Lang.Object
    {
        public string? TextValue { get; }
        public bool IsText => TextValue != null;
        private AutofillValue(string? text) => TextValue = text;
        public static AutofillValue ForText(string? value) => new(value ?? "");
    }

    /// <summary>A device without an autofill framework: not supported, no service enabled.</summary>
    public sealed class AutofillManager : Java.Lang.Object
    {
        public const string ExtraAuthenticationResult = "android.view.autofill.extra.AUTHENTICATION_RESULT";
        public bool IsAutofillSupported => false;
        public bool HasEnabledAutofillServices => false;
    }
}

namespace Android.App.Assist
{
    public sealed class AssistStructure : Java.Lang.Object
    {
        public ComponentName? ActivityComponent { get; init; }
        public IList<WindowNode> Windows { get; init; } = new List<WindowNode>();

        public WindowNode? GetWindowNodeAt(int index) => index < Windows.Count ? Windows[index] : null;

        public sealed class WindowNode : Java.Lang.Object
        {
            public ViewNode? RootViewNode { get; init; }
        }

        public sealed class ViewNode : Java.Lang.Object
        {
            public AutofillId? AutofillId { get; init; }
            public AutofillType AutofillType { get; init; }
            public AutofillValue? AutofillValue { get; init; }
            public string? Text { get; init; }
            public string? WebDomain { get; init; }
            public string? WebScheme { get; init; }
            public Android.Text.InputTypes InputType { get; init; }
            public string[]? Hints { get; init; }
            public IList<ViewNode> Children { get; init; } = new List<ViewNode>();

            public string[]? GetAutofillHints() => Hints;
            public int ChildCount => Children.Count;
            public ViewNode? GetChildAt(int index) => index < Children.Count ? Children[index] : null;
        }
    }
}

namespace Android.Service.Autofill
{
    using Android.App.Assist;

    public abstract class AutofillService : Android.App.Service
    {
        public abstract void OnFillRequest(FillRequest? request, Android.OS.CancellationSignal? cancellationSignal, FillCallback? callback);
        public abstract void OnSaveRequest(SaveRequest? request, SaveCallback? callback);
    }

    public sealed class FillContext : Java.Lang.Object
    {
        public AssistStructure? Structure { get; init; }
    }

    public sealed class FillRequest : Java.Lang.Object
    {
        public IList<FillContext>? FillContexts { get; init; } = new List<FillContext>();
    }

    public sealed class SaveRequest : Java.Lang.Object
    {
        public IList<FillContext>? FillContexts { get; init; } = new List<FillContext>();
    }

    /// <summary>Records the answer the service gives.</summary>
    public sealed class FillCallback : Java.Lang.Object
    {
        public bool Answered { get; private set; }
        public FillResponse? Response { get; private set; }
        public void OnSuccess(FillResponse? response) { Response = response; Answered = true; }
    }

    /// <summary>Records the answer the service gives.</summary>
    public sealed class SaveCallback : Java.Lang.Object
    {
        public bool Answered { get; private set; }
        public IntentSender? IntentSender { get; private set; }
        public void OnSuccess() => Answered = true;
        public void OnSuccess(IntentSender? intentSender) { IntentSender = intentSender; Answered = true; }
    }

    [Flags]
    public enum SaveDataType { Generic = 0, Password = 1, Address = 2, CreditCard = 4, Username = 8, EmailAddress = 16 }

    [Flags]
    public enum SaveFlags { SaveOnAllViewsInvisible = 1 }

    public sealed class SaveInfo : Java.Lang.Object
    {
        public SaveDataType Type { get; private init; }
        public AutofillId[] RequiredIds { get; private init; } = [];
        public SaveFlags Flags { get; private init; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly SaveDataType _type;
            private readonly AutofillId[] _ids;
            private SaveFlags _flags;
            public Builder(SaveDataType type, AutofillId[] requiredIds) { _type = type; _ids = requiredIds; }
            public Builder SetFlags(SaveFlags flags) { _flags = flags; return this; }
            public SaveInfo Build() => new() { Type = _type, RequiredIds = _ids, Flags = _flags };
        }
    }

    public sealed class Dataset : Java.Lang.Object
    {
        public RemoteViews? Presentation { get; private init; }
        public IReadOnlyDictionary<AutofillId, AutofillValue?> Values { get; private init; } = new Dictionary<AutofillId, AutofillValue?>();
        public IntentSender? Authentication { get; private init; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly RemoteViews? _presentation;
            private readonly Dictionary<AutofillId, AutofillValue?> _values = new();
            private IntentSender? _auth;
            public Builder(RemoteViews? presentation) => _presentation = presentation;
            public Builder SetValue(AutofillId id, AutofillValue? value) { _values[id] = value; return this; }
            public Builder SetValue(AutofillId id, AutofillValue? value, RemoteViews? presentation) { _values[id] = value; return this; }
            public Builder SetAuthentication(IntentSender? authentication) { _auth = authentication; return this; }
            public Dataset? Build() => new() { Presentation = _presentation, Values = new Dictionary<AutofillId, AutofillValue?>(_values), Authentication = _auth };
        }
    }

    public sealed class FillResponse : Java.Lang.Object, Android.OS.IParcelable
    {
        public IReadOnlyList<Dataset> Datasets { get; private init; } = [];
        public SaveInfo? SaveInfo { get; private init; }
        public IntentSender? Authentication { get; private init; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly List<Dataset> _datasets = new();
            private SaveInfo? _saveInfo;
            private IntentSender? _auth;

            public Builder AddDataset(Dataset? dataset) { if (dataset != null) _datasets.Add(dataset); return this; }
            public Builder SetSaveInfo(SaveInfo saveInfo) { _saveInfo = saveInfo; return this; }
            public Builder SetAuthentication(AutofillId[] ids, IntentSender? authentication, RemoteViews? presentation)
            {
                _auth = authentication;
                return this;
            }
            public FillResponse? Build() => new() { Datasets = _datasets.ToList(), SaveInfo = _saveInfo, Authentication = _auth };
        }
    }
}
