// Stand-in for Mono.Android: the members of the Android API that the app calls, backed by the
// stand-in device in Geraet.cs (package data from the app's AndroidManifest.xml, folders on
// this machine, intents and toasts shown on the device's text screen).
using System;
using System.Collections.Generic;
using AndroidGeraet;

namespace Android.Content
{
    public class Context
    {
        public virtual string PackageName => Geraet.Manifest.Paket;
        public virtual PM.PackageManager PackageManager => new PM.PackageManager();
        public virtual Res.Resources Resources { get; } = new Res.Resources();
        public virtual Java.IO.File ExternalCacheDir => new Java.IO.File(Geraet.Ordner("cache"));

        public virtual void StartActivity(Intent intent)
        {
            // Only records the intent as a device message and starts nothing, whereas Android
            // launches the matching activity.
            Geraet.Melde("Intent: " + intent.Action + " " + intent.Data + " (" + intent.Type + ", " + intent.Flags + ")");
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action) { Action = action; }

        public string Action { get; }
        public Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum PackageInfoFlags
    {
        None = 0
    }

    public class PackageInfo
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager
    {
        /// <summary>Only the app's own package is installed on the stand-in device.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // An unknown package throws InvalidOperationException here, whereas Android throws
            // PackageManager.NameNotFoundException.
            if (packageName != Geraet.Manifest.Paket)
                throw new InvalidOperationException("NameNotFoundException: " + packageName);
            return new PackageInfo { PackageName = packageName, VersionName = Geraet.Manifest.VersionName, VersionCode = Geraet.Manifest.VersionCode };
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Content.Context
    {
        public static Content.Context Context { get; internal set; }
    }

    public class Activity : Content.Context
    {
        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
        }

        internal void PerformCreate(OS.Bundle bundle)
        {
            Application.Context = this;
            OnCreate(bundle);
        }

        /// <summary>Finishes this activity and those below it: the app ends on the device.</summary>
        public void FinishAffinity()
        {
            // Prints the screen and then ends this whole process, whereas Android only finishes
            // the activities and the process may live on.
            Geraet.Beende("FinishAffinity");
        }
    }

    public class ProgressDialog
    {
        public ProgressDialog(Content.Context context) { }

        public string Message { get; set; }

        public void Show() { Geraet.Ladetext = Message; }

        public void Dismiss()
        {
            if (Geraet.Ladetext == Message)
                Geraet.Ladetext = null;
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        N = 24,
        P = 28
    }

    public static class Build
    {
        /// <summary>The stand-in device's serial number (MOBILEREPORTS_SERIAL, else a fixed one).</summary>
        public static string Serial => Environment.GetEnvironmentVariable("MOBILEREPORTS_SERIAL") ?? "0123456789ABCDEF";

        public static class VERSION
        {
            /// <summary>
            /// Always reports API level 28, whatever the machine, whereas Android reports the
            /// device's own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        public static void KillProcess(int pid)
        {
            // A pid other than this process's own is ignored here, whereas Android would try to
            // kill that process.
            if (pid == Environment.ProcessId)
                Geraet.Beende("KillProcess");
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _text;

        Uri(string text) { _text = text; }

        public static Uri Parse(string text) => new Uri(text);

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public override string ToString() => _text;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;

        public Color(int argb) { _argb = argb; }

        public static implicit operator int(Color c) => c._argb;

        public static int GetAlphaComponent(int color) => (color >> 24) & 0xFF;
        public static int GetRedComponent(int color) => (color >> 16) & 0xFF;
        public static int GetGreenComponent(int color) => (color >> 8) & 0xFF;
        public static int GetBlueComponent(int color) => color & 0xFF;

        public override string ToString() => string.Format("#{0:X8}", _argb);
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }

    public enum ShapeType
    {
        Rectangle = 0,
        Oval = 1
    }

    public class GradientDrawable : Drawable
    {
        public ShapeType Shape { get; private set; }
        public Color Color { get; private set; }
        public int StrokeWidth { get; private set; }
        public Color StrokeColor { get; private set; }
        public float CornerRadius { get; private set; }

        public void SetShape(ShapeType shape) { Shape = shape; }
        public void SetColor(Color color) { Color = color; }

        public void SetStroke(int width, Color color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }

        public void SetCornerRadius(float radius) { CornerRadius = radius; }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2
    }

    public class DisplayMetrics
    {
        /// <summary>An xhdpi screen: two pixels for each dp.</summary>
        public float Density { get; set; } = 2f;
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            // Sp is scaled by Density like Dip, whereas Android uses ScaledDensity for Sp.
            return unit == ComplexUnitType.Px ? value : value * metrics.Density;
        }
    }
}

namespace Android.Views
{
    public class View
    {
        public Graphics.Drawables.Drawable Background { get; private set; }

        public void SetBackground(Graphics.Drawables.Drawable background) { Background = background; }
    }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        public string Text { get; set; }
    }

    public class Button : TextView
    {
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast
    {
        readonly string _text;

        Toast(string text) { _text = text; }

        /// <summary>
        /// The context and duration are ignored, and Show only adds the text to the device's
        /// messages.
        /// </summary>
        public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() { Geraet.Melde("Toast: " + _text); }
    }
}

namespace Android.Webkit
{
    public class WebChromeClient
    {
    }

    public class WebSettings
    {
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public int TextZoom { get; set; } = 100;
    }

    /// <summary>Keeps what it loads; the device shows the page's text.</summary>
    public class WebView : Views.View
    {
        public WebSettings Settings { get; } = new WebSettings();
        public WebChromeClient ChromeClient { get; private set; }
        public string Url { get; private set; }
        public string Html { get; private set; }

        public void SetWebChromeClient(WebChromeClient client) { ChromeClient = client; }

        public void LoadUrl(string url)
        {
            Url = url;
            Html = null;
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            Html = data;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class FileProvider
    {
        /// <summary>Answers only for an authority that the app's manifest declares.</summary>
        public static Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
        {
            if (!Geraet.Manifest.Provider.Contains(authority))
                throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            // The path segment is always external_cache and only the file name is kept, whereas
            // Android takes them from the provider's path configuration.
            return Net.Uri.Parse("content://" + authority + "/external_cache/" + System.IO.Path.GetFileName(file.AbsolutePath));
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
    }
}
