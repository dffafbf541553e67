// Stand-in for the Xamarin.Essentials device APIs that the app calls, doing their work on this
// machine. The device's folder is $ESSENTIALS_DEVICE_DIR (default: a folder under the user's
// local data): SecureStorage keeps its values in a file there and the cache is a real folder.
// Share, Launcher and Clipboard keep and print what they are given; FilePicker returns the file
// it was told to pick (NextFile), or null as a cancelled pick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    static class Device
    {
        internal static string Root
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("ESSENTIALS_DEVICE_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "essentials-device");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal static void Print(string what, string text) => Console.WriteLine($"[{what}] {text}");
    }

    /// <summary>Completes at once, as the Android implementation does.</summary>
    public static class SecureStorage
    {
        static readonly object gate = new object();
        static string StoreFile => Path.Combine(Device.Root, "securestorage.json");

        static Dictionary<string, string> Load() =>
            File.Exists(StoreFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StoreFile)) : new Dictionary<string, string>();

        public static Task<string> GetAsync(string key)
        {
            lock (gate)
                return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            lock (gate)
            {
                var all = Load();
                all[key] = value;
                File.WriteAllText(StoreFile, JsonSerializer.Serialize(all));
            }
            return Task.CompletedTask;
        }

        public static void RemoveAll()
        {
            lock (gate)
                File.Delete(StoreFile);
        }
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2340);
    }

    /// <summary>The version of the app assembly that asks, as Android reads the app package's.</summary>
    public static class AppInfo
    {
        public static string VersionString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Assembly.GetCallingAssembly().GetName().Version.ToString(3);
        }

        public static string BuildString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Assembly.GetCallingAssembly().GetName().Version.Revision.ToString();
        }
    }

    public static class FileSystem
    {
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Device.Root, "cache")).FullName;
    }

    public static class Launcher
    {
        public static string LastOpened { get; private set; }

        public static Task OpenAsync(string uri)
        {
            LastOpened = uri;
            Device.Print("launcher", "opened " + uri);
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Text { get; set; }
        public string Title { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>The last ShareTextRequest or ShareFileRequest given.</summary>
        public static object LastRequest { get; private set; }

        public static Task RequestAsync(ShareTextRequest request)
        {
            LastRequest = request;
            Device.Print("share", "text: " + request.Text);
            return Task.CompletedTask;
        }

        public static Task RequestAsync(ShareFileRequest request)
        {
            LastRequest = request;
            Device.Print("share", "file: " + request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public static class Clipboard
    {
        static string text;

        public static Task SetTextAsync(string value)
        {
            text = value;
            Device.Print("clipboard", value);
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(text);
    }

    public class FileResult
    {
        public FileResult(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        /// <summary>The file the next pick returns; null makes it a cancelled pick.</summary>
        public static string NextFile { get; set; }

        public static Task<FileResult> PickAsync()
        {
            var path = NextFile;
            NextFile = null;
            return Task.FromResult(path == null ? null : new FileResult(Path.GetFullPath(path)));
        }
    }

    public static class MainThread
    {
        /// <summary>The app calls it from the main thread, where Android runs the action at once.</summary>
        public static void BeginInvokeOnMainThread(Action action) => action();
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;
        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    /// <summary>Imported by the app; none of its members is called.</summary>
    public static partial class Permissions
    {
    }
}
