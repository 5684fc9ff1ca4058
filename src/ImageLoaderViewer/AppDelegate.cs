/*
 * Defines the app delegate and the members table plumbing. At quit, the delegate writes the
 * current time into a new temporary file. On request it shows a preferences view with a blue
 * background in a window. Member holds one name and category pair. The table data source reports
 * how many rows there are, and the table delegate builds each Name or Category cell from the data
 * source it was given.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace ImageLoaderViewer
{
    [Register ("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        private PreferencesWindowController preferencesWindow;

        public AppDelegate ()
        {
        }

        public override void DidFinishLaunching (NSNotification notification)
        {
        }

        /// <summary>
        /// GetTempFileName creates a new empty file on each call, so the text read back is empty
        /// and the file ends up holding only the local time followed by CRLF.
        /// </summary>
        public override void WillTerminate (NSNotification notification)
        {
            string filePath = System.IO.Path.GetTempFileName();
            string content = System.IO.File.ReadAllText(filePath);
            content = DateTime.Now.ToString() + "\r\n" + content;
            System.IO.File.WriteAllText(filePath, content);
        }

        [Export("showPreferences:")]
        public void ShowPreferences(NSObject sender)
        {
            // The controller is created on the first call only and kept in the field, so later
            // calls reuse the same instance; its view, loaded on first use, is shown in a window.
            if (preferencesWindow == null)
            {
                preferencesWindow = new PreferencesWindowController();
            }
            NSWindow.GetWindowWithContentViewController(preferencesWindow).MakeKeyAndOrderFront(this);

            // Activating the app brings the preferences window to the front even when another
            // application is active.
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        }
    }

    /// <summary>
    /// A plain record with two public fields and no validation, so either field may be null.
    /// </summary>
    public class Member
{
    public string Name;
    public string Category;

    public Member(string name, string category)
    {
        Name = name;
        Category = category;
    }
}

    [Register("PreferencesWindowController")]
    public class PreferencesWindowController : NSViewController
    {
        public PreferencesWindowController()
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            // コントローラが初期化された後に呼ばれます
        }

        protected PreferencesWindowController(NativeHandle handle) : base(handle)
        {
            // Note: this .ctor should not contain any initialization logic.
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // ビューの背景を青色に設定
            View.WantsLayer = true;
            // The assignment above must come first, because an AppKit view has no backing layer
            // until it is layer-backed, and setting the color through a missing layer would fail.
            View.Layer.BackgroundColor = NSColor.Blue.CGColor;
        }
    }

    public class MemberTableViewDataSource : NSTableViewDataSource
{
    public List<Member> Members { get; set; } = new List<Member>();

    public override nint GetRowCount(NSTableView tableView)
    {
        return Members.Count;
    }
}

    public class MemberTableViewDelegate : NSTableViewDelegate
{
    private const string CellIdentifier = "MemberCell";
    private MemberTableViewDataSource dataSource;

    public MemberTableViewDelegate(MemberTableViewDataSource dataSource)
    {
        this.dataSource = dataSource;
    }

    public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
    {
        // MakeView returns a recycled cell with this identifier when the table has one, and a new
        // field is built only when it returns none.
        NSTextField cellView = tableView.MakeView(CellIdentifier, this) as NSTextField;

        if (cellView == null)
        {
            cellView = new NSTextField();
            cellView.Identifier = CellIdentifier;
            cellView.BackgroundColor = NSColor.Clear;
            cellView.Bordered = false;
            cellView.Editable = false;
            cellView.Selectable = false;
        }

        // Row comes from the range 0 to Members.Count - 1 set by GetRowCount, so row 2 under the
        // column titled Category shows Members[2].Category; under any other title the field keeps
        // its earlier text.
        Member member = dataSource.Members[(int)row];
        switch (tableColumn.Title)
        {
            case "Name":
                cellView.StringValue = member.Name;
                break;
            case "Category":
                cellView.StringValue = member.Category;
                break;
        }

        return cellView;
    }
}
}
