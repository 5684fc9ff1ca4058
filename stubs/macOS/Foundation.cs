// Stand-in for the Mac frameworks ObjCRuntime, CoreGraphics, CoreAnimation and Foundation, so the
// program runs off a Mac. Only the members the program calls; no Objective-C runtime behind them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CoreGraphics;

namespace ObjCRuntime
{
    /// <summary>
    /// NativeHandle holds no pointer here, unlike the Xamarin type, which wraps a native object
    /// handle.
    /// </summary>
    public struct NativeHandle
    {
    }
}

namespace CoreGraphics
{
    public struct CGPoint
    {
        internal double x, y;

        public CGPoint(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct CGRect
    {
        public double X, Y, Width, Height;
    }

    public class CGColor
    {
        internal readonly string name;

        internal CGColor(string name)
        {
            this.name = name;
        }
    }
}

namespace CoreAnimation
{
    public class CALayer
    {
        public CGColor BackgroundColor { get; set; }
    }
}

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        internal readonly string name;

        public RegisterAttribute(string name)
        {
            this.name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        internal readonly string selector;

        public ExportAttribute(string selector)
        {
            this.selector = selector;
        }
    }

    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    public class NSObject : IDisposable
    {
        /// <summary>
        /// Dispose does nothing here, whereas the real NSObject releases its native object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class NSNotification : NSObject
    {
    }

    public class NSData : NSObject
    {
        internal readonly byte[] bytes;

        internal NSData(byte[] bytes)
        {
            this.bytes = bytes;
        }
    }

    public class NSUrl : NSObject
    {
        internal readonly string text;

        public NSUrl(string urlString)
        {
            text = urlString;
        }

        public string Path => new Uri(text).LocalPath;
    }

    // Values live in one JSON file under the home folder, as ~/Library/Preferences does on a Mac.
    public class NSUserDefaults : NSObject
    {
        static readonly string file = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences", "ImageLoaderViewer.json");

        public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();

        static Dictionary<string, string> Read()
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        public string StringForKey(string defaultName)
        {
            return Read().TryGetValue(defaultName, out var value) ? value : null;
        }

        public void SetString(string value, string defaultName)
        {
            var values = Read();
            values[defaultName] = value;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(values));
        }
    }
}
