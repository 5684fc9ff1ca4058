// Stand-in for the Mac framework AppKit, so the program runs off a Mac. NSApplication.Main loads
// Main.storyboard from the program's folder, prints every open window to the console and takes each
// typed line as a click on the button or menu item of that title (or of that action selector).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using SixLabors.ImageSharp;

namespace AppKit;

/// <summary>
/// Unlike AppKit's NSApplication, which runs a native event loop, this stub takes console lines as
/// its only events. Init and ActivateIgnoringOtherApps do nothing here, whereas the real ones set
/// up the native runtime and bring the application to the front.
/// </summary>
public class NSApplication : NSObject
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Dictionary<string, object> objects = new Dictionary<string, object>();
    // Open windows, the front one last.
    internal static readonly List<NSWindow> windows = new List<NSWindow>();

    public static NSApplication SharedApplication { get; } = new NSApplication();
    public NSApplicationDelegate Delegate { get; set; }

    public static void Init()
    {
    }

    public void ActivateIgnoringOtherApps(bool flag)
    {
    }

    /// <summary>
    /// AppKit's terminate first asks the delegate's ApplicationShouldTerminate and may cancel; this
    /// stub never asks and always exits with code 0 after WillTerminate.
    /// </summary>
    [Export("terminate:")]
    public void Terminate(NSObject sender)
    {
        Delegate?.WillTerminate(new NSNotification());
        Environment.Exit(0);
    }

    // The object that the storyboard names in the element's attribute.
    static object Named(XElement e, string attribute)
    {
        return objects.GetValueOrDefault((string)e?.Attribute(attribute) ?? "");
    }

    static string Title(XElement e)
    {
        return (string)e.Attribute("title") ?? (string)e.Element("buttonCell")?.Attribute("title");
    }

    public static void Main(string[] args)
    {
        var root = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Main.storyboard")).Root;
        // Each element with an id becomes its AppKit class, or the program's class registered as its customClass.
        foreach (var e in root.Descendants().Where(e => e.Attribute("id") != null))
        {
            string name = e.Name.LocalName, customClass = (string)e.Attribute("customClass");
            var type = customClass == null ? Type.GetType("AppKit.NS" + char.ToUpper(name[0]) + name.Substring(1))
                : Assembly.GetEntryAssembly().GetTypes().Single(t => t.GetCustomAttribute<RegisterAttribute>()?.name == customClass);
            if (type == null)
            {
                continue;
            }
            object o = type == typeof(NSApplication) ? SharedApplication
                : type.GetConstructor(All, new[] { typeof(NativeHandle) })?.Invoke(new object[] { new NativeHandle() }) ?? Activator.CreateInstance(type);
            objects[(string)e.Attribute("id")] = o;
            if (o is NSWindow window)
            {
                Func<string, double> rect = n => (double)e.Element("rect").Attribute(n);
                window.Frame = new CGRect { X = rect("x"), Y = rect("y"), Width = rect("width"), Height = rect("height") };
            }
            if (o is NSView view)
            {
                view.element = e;
                if (Named(e.Parent, "id") is NSViewController controller)
                {
                    controller.View = view;
                }
            }
        }
        foreach (var c in root.Descendants("connections").Elements())
        {
            object owner = Named(c.Parent.Parent, "id");
            if (c.Name == "outlet")
            {
                owner.GetType().GetProperty((string)c.Attribute("property"), All | BindingFlags.IgnoreCase).SetValue(owner, Named(c, "destination"));
            }
            else if (c.Name == "segue")
            {
                ((NSWindow)Named(c.Parent.Parent.Element("window"), "id")).Show((NSViewController)Named(c, "destination"));
            }
        }
        foreach (var controller in objects.Values.OfType<NSViewController>())
        {
            controller.ViewDidLoad();
        }
        var initial = root.Descendants().Single(e => (string)e.Attribute("id") == (string)root.Attribute("initialViewController"));
        ((NSWindow)Named(initial.Element("window"), "id")).MakeKeyAndOrderFront(null);
        SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
        Print();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var action = root.Descendants("action").FirstOrDefault(a => (string)a.Attribute("selector") == line || Title(a.Parent.Parent) == line);
            if (action == null)
            {
                Console.WriteLine($"No button or menu item is titled \"{line}\".");
                continue;
            }
            // With no target (First Responder), the action goes along the responder chain: the
            // windows' content view controllers, front first, then the application and its delegate.
            string selector = (string)action.Attribute("selector");
            var responder = (Named(action, "target") is object target ? new[] { target }
                : windows.Select(w => (object)w.ContentViewController).Reverse().Concat(new object[] { SharedApplication, SharedApplication.Delegate }))
                .Select(t => (t, m: t?.GetType().GetMethods(All).FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.selector == selector))).FirstOrDefault(r => r.m != null);
            if (responder.m == null)
            {
                Console.WriteLine("Nothing responds to " + selector);
            }
            else
            {
                responder.m.Invoke(responder.t, new[] { Named(action.Parent.Parent, "id") });
            }
            Print();
        }
        SharedApplication.Terminate(null);
    }

    // Each window on a line, then a line for its content view's background and for each view in it.
    static void Print()
    {
        foreach (var w in windows)
        {
            var view = w.ContentViewController.View;
            Console.WriteLine($"[{w.ContentViewController.GetType().Name}] origin ({w.Frame.X}, {w.Frame.Y}) size {w.Frame.Width}x{w.Frame.Height}");
            if (view.Layer?.BackgroundColor != null)
            {
                Console.WriteLine("  background: " + view.Layer.BackgroundColor.name);
            }
            foreach (var e in view.element?.Descendants() ?? Enumerable.Empty<XElement>())
            {
                string text = Named(e, "id") switch
                {
                    NSTextField field => "label: " + field.StringValue,
                    NSImageView image => "image: " + (image.Image == null ? "none" : image.Image.image.Width + "x" + image.Image.image.Height),
                    NSButton => "button: " + Title(e),
                    NSTableView table => PrintTable(table, e.Descendants("tableHeaderCell").Select(c => new NSTableColumn { Title = (string)c.Attribute("title") }).ToList()),
                    _ => null,
                };
                if (text != null)
                {
                    Console.WriteLine("  " + text);
                }
            }
        }
    }

    // The column titles, then a line a row from the table's DataSource and Delegate.
    static string PrintTable(NSTableView table, List<NSTableColumn> columns)
    {
        return "table: " + string.Join(" | ", columns.Select(c => c.Title)) + string.Concat(
            Enumerable.Range(0, (int)(table.DataSource?.GetRowCount(table) ?? 0)).Select(row =>
                "\n    " + string.Join(" | ", columns.Select(c => ((NSTextField)table.Delegate.GetViewForItem(table, c, row)).StringValue))));
    }
}

public class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification)
    {
    }

    public virtual void WillTerminate(NSNotification notification)
    {
    }
}

public class NSViewController : NSObject
{
    NSView view;

    public NSViewController()
    {
    }

    protected NSViewController(NativeHandle handle)
    {
    }

    // A controller without a storyboard view gets an empty one on first use.
    public virtual NSView View
    {
        get
        {
            if (view == null)
            {
                view = new NSView();
                ViewDidLoad();
            }
            return view;
        }
        set { view = value; }
    }

    public virtual NSObject RepresentedObject { get; set; }

    public virtual void AwakeFromNib()
    {
    }

    public virtual void ViewDidLoad()
    {
    }

    public virtual void ViewDidAppear()
    {
    }
}

public class NSView : NSObject
{
    internal XElement element;

    public bool WantsLayer
    {
        get { return Layer != null; }
        set { Layer = value ? Layer ?? new CALayer() : null; }
    }

    public CALayer Layer { get; set; }
    public NSWindow Window { get; internal set; }
}

public class NSWindow : NSObject
{
    internal NSViewController ContentViewController;

    public CGRect Frame { get; internal set; }

    internal NSWindow Show(NSViewController controller)
    {
        ContentViewController = controller;
        controller.View.Window = this;
        return this;
    }

    public void SetFrameOrigin(CGPoint point)
    {
        Frame = new CGRect { X = point.x, Y = point.y, Width = Frame.Width, Height = Frame.Height };
    }

    // A controller whose view is in a window already gets that window back.
    public static NSWindow GetWindowWithContentViewController(NSViewController contentViewController)
    {
        return contentViewController.View.Window ?? new NSWindow { Frame = new CGRect { Width = 480, Height = 270 } }.Show(contentViewController);
    }

    public void MakeKeyAndOrderFront(NSObject sender)
    {
        bool open = NSApplication.windows.Remove(this);
        NSApplication.windows.Add(this);
        if (!open)
        {
            ContentViewController.ViewDidAppear();
        }
    }
}

public class NSScreen : NSObject
{
    public static NSScreen MainScreen { get; } = new NSScreen();

    /// <summary>
    /// A fixed size here, whereas AppKit reports the real display's frame.
    /// </summary>
    public CGRect Frame { get; } = new CGRect { Width = 1440, Height = 900 };
}

public class NSColor : NSObject
{
    public static NSColor Blue { get; } = new NSColor("blue");

    public static NSColor Clear { get; } = new NSColor("clear");

    public CGColor CGColor { get; }

    NSColor(string name)
    {
        CGColor = new CGColor(name);
    }
}

public class NSTextField : NSView
{
    string stringValue = "";

    public string StringValue
    {
        get { return stringValue; }
        set { stringValue = value ?? throw new ArgumentNullException(nameof(value)); }
    }

    public string Identifier { get; set; }
    public NSColor BackgroundColor { get; set; }
    public bool Bordered { get; set; }
    public bool Editable { get; set; }
    public bool Selectable { get; set; }
}

public class NSImageView : NSView
{
    public NSImage Image { get; set; }
}

public class NSButton : NSView
{
}

public class NSImage : NSObject
{
    internal readonly Image image;

    // Throws when the file is missing or holds no image that ImageSharp can decode.
    public NSImage(string fileName)
    {
        image = Image.Load(fileName);
    }

    public NSData AsTiff()
    {
        var stream = new MemoryStream();
        image.SaveAsTiff(stream);
        return new NSData(stream.ToArray());
    }
}

// Each type is kept as a file in one folder under the temporary folder, so another program can read it.
public class NSPasteboard : NSObject
{
    public static readonly string NSPasteboardTypeString = "public.utf8-plain-text";
    public static readonly string NSPasteboardTypeTIFF = "public.tiff";

    public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

    static string Folder => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "NSPasteboard")).FullName;

    /// <summary>
    /// AppKit's ClearContents returns the pasteboard's new change count; this stub returns nothing.
    /// </summary>
    public void ClearContents()
    {
        foreach (var file in Directory.GetFiles(Folder))
        {
            File.Delete(file);
        }
    }

    public bool SetStringForType(string str, string type)
    {
        File.WriteAllText(Path.Combine(Folder, type), str);
        return true;
    }

    public bool SetDataForType(NSData data, string type)
    {
        File.WriteAllBytes(Path.Combine(Folder, type), data.bytes);
        return true;
    }

    public string GetStringForType(string type)
    {
        string file = Path.Combine(Folder, type);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }
}

public class NSOpenPanel : NSObject
{
    public string Title { get; set; }
    public string[] AllowedFileTypes { get; set; }
    public bool AllowsMultipleSelection { get; set; }
    public bool CanChooseDirectories { get; set; }
    public NSUrl Url { get; private set; }

    // Prints the title and reads the chosen path; an empty line cancels.
    public nint RunModal()
    {
        Console.WriteLine(Title + ":");
        string path = Console.ReadLine();
        if (string.IsNullOrEmpty(path))
        {
            return 0;
        }
        Url = new NSUrl(new Uri(Path.GetFullPath(path)).AbsoluteUri);
        return 1;
    }
}

public enum NSAlertStyle
{
    Warning,
}

public class NSAlert : NSObject
{
    public string MessageText { get; set; }
    public NSAlertStyle AlertStyle { get; set; }

    /// <summary>
    /// Unlike AppKit, no dialog is shown and nothing waits for a button: the same fixed response
    /// code comes back every time.
    /// </summary>
    public nint RunModal()
    {
        Console.WriteLine($"[{AlertStyle}] {MessageText}");
        return 1000;
    }
}

// There is no browser here: the URL is printed.
public class NSWorkspace : NSObject
{
    public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

    public bool OpenUrl(NSUrl url)
    {
        Console.WriteLine("Open URL: " + url.text);
        return true;
    }
}

public class NSTableView : NSView
{
    public NSTableViewDataSource DataSource { get; set; }
    public NSTableViewDelegate Delegate { get; set; }

    // No view is kept for reuse here.
    public NSView MakeView(string identifier, NSObject owner)
    {
        return null;
    }
}

public class NSTableColumn : NSObject
{
    public string Title { get; internal set; }
}

public class NSTableViewDataSource : NSObject
{
    public virtual nint GetRowCount(NSTableView tableView)
    {
        return 0;
    }
}

public class NSTableViewDelegate : NSObject
{
    public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
    {
        return null;
    }
}
