// Stand-in for the Android build of MAUI Essentials: small working services for what the app
// calls, kept under the data folder given to the host.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace MauiHost;

public static class Essentials
{
    public static void Install(string dataFolder, string? pickPath)
    {
        var appData = Path.Combine(dataFolder, "appdata");
        var cache = Path.Combine(dataFolder, "cache");
        Directory.CreateDirectory(appData);
        Directory.CreateDirectory(cache);
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(appData, cache));
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataFolder, "preferences.json")));
        Set(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        Set(typeof(Share), "SetDefault", new ReportingShare());
        Set(typeof(FilePicker), "SetDefault", new GivenPathPicker(pickPath));
        Set(typeof(Launcher), "SetDefault", new ReportingLauncher());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        // The main thread is the host's one thread: work posted to it runs at once.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(a => a())]);
    }

    private static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    private sealed class HostFileSystem(string appData, string cache) : IFileSystem
    {
        public string CacheDirectory => cache;
        public string AppDataDirectory => appData;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Preferences kept as JSON in one file; a shared name prefixes the key.</summary>
    private sealed class FilePreferences(string path) : IPreferences
    {
        private readonly object _gate = new();

        private Dictionary<string, JsonElement> Load() =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new() : new();

        private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null) { lock (_gate) return Load().ContainsKey(Key(key, sharedName)); }

        public void Remove(string key, string? sharedName = null)
        {
            lock (_gate) { var d = Load(); if (d.Remove(Key(key, sharedName))) File.WriteAllText(path, JsonSerializer.Serialize(d)); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (_gate)
            {
                var d = Load();
                foreach (var k in d.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList()) d.Remove(k);
                File.WriteAllText(path, JsonSerializer.Serialize(d));
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_gate) { var d = Load(); d[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value); File.WriteAllText(path, JsonSerializer.Serialize(d)); }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_gate) return Load().TryGetValue(Key(key, sharedName), out var v) ? v.Deserialize<T>()! : defaultValue;
        }
    }

    private sealed class MemoryClipboard : IClipboard
    {
        private string? _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task SetTextAsync(string? text) { _text = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        public Task<string?> GetTextAsync() => Task.FromResult(_text);
    }

    private sealed class ReportingShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) { Console.WriteLine($"[share] {request.Title}: {request.Text ?? request.Uri}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareFileRequest request) { Console.WriteLine($"[share] {request.Title}: {request.File?.FullPath}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            Console.WriteLine($"[share] {request.Title}: {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
            return Task.CompletedTask;
        }
    }

    /// <summary>Picks the file given to the host with --pick; without one, the user cancels.</summary>
    private sealed class GivenPathPicker(string? path) : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(path is null ? null : new FileResult(path));
        public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) =>
            Task.FromResult<IEnumerable<FileResult?>>(path is null ? [] : [new FileResult(path)]);
    }

    private sealed class ReportingLauncher : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Console.WriteLine($"[open] {uri}"); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { Console.WriteLine($"[open] {request.File?.FullPath}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    /// <summary>The app's name and the version of its assembly.</summary>
    private sealed class HostAppInfo : IAppInfo
    {
        private static readonly AssemblyName App = typeof(SecureVault.MAUI.MauiProgram).Assembly.GetName();
        public string PackageName => "com.securevault.maui";
        public string Name => App.Name ?? "";
        public string VersionString => Version.ToString(3);
        public Version Version => App.Version ?? new Version(1, 0, 0);
        public string BuildString => Version.Build.ToString();
        public void ShowSettingsUI() => Console.WriteLine("[settings] app settings");
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}
