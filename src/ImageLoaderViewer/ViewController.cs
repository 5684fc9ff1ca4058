/*
 * Drives the main window. The constructor loads members from an embedded JSON resource into a data
 * source, and ViewDidLoad binds that data source to the table and restores the image path stored
 * under the "path" user default. Three buttons load an image through an open panel (saving its
 * path), show the loaded image, or reload the saved path and copy it to the pasteboard as TIFF.
 * The loadedImage field carries the image between these actions. ViewDidAppear moves the window to
 * the top-left of the main screen and logs heap size around a forced collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Reflection;
using AppKit;
using Foundation;
using CoreGraphics;
using ObjCRuntime;

namespace ImageLoaderViewer
{
    [Register ("ViewController")]
    public class ViewController : NSViewController
    {
        /// <summary>
        /// Sets how many throwaway objects MakeSomeGarbage allocates before the collection in
        /// ViewDidAppear.
        /// </summary>
        const int maxGarbage = 1000;
        /// <summary>
        /// Stays null until an image has been created from a path, and ShowImage refuses to display
        /// anything while it is null.
        /// </summary>
        NSImage loadedImage = null;
        /// <summary>
        /// Points to the same list the data source fills, exposed through a read-only interface,
        /// not to a separate copy.
        /// </summary>
        private IReadOnlyCollection<Member> Members;
        
        // 現在のOSが何かを判定するメソッド
        private bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        private bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        private bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        private readonly MemberTableViewDataSource dataSource = new MemberTableViewDataSource();

        /// <summary>
        /// The runtime calls this when it builds the controller for an existing native object.
        /// Loading happens here, so the list is complete before ViewDidLoad binds the table. The
        /// resource is expected to look like {"members":[{"name":..,"category":..}]}, and a missing
        /// property makes GetProperty throw.
        /// </summary>
        protected ViewController(NativeHandle handle) : base(handle)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImageLoaderViewer.Resources.members.json");
            var contents = new StreamReader(stream).ReadToEnd();
            using var json = JsonDocument.Parse(contents);

            var memberObjects = json.RootElement.GetProperty("members");
            foreach (var member in memberObjects.EnumerateArray())
            {
                dataSource.Members.Add(new Member(member.GetProperty("name").GetString(), member.GetProperty("category").GetString()));
            }
            // Rows are added once at construction, so the table shows whatever the resource held
            // at that time.
            Members = dataSource.Members;
        }

        [Outlet]
        private NSImageView imageview1 { get; set; }

        [Outlet]
        private NSTextField label1 { get; set; }

        [Outlet]
        private NSTextField label2 { get; set; }

        [Outlet]
        private NSTextField label3 { get; set; }

        [Outlet]
        private NSTableView tableview1 { get; set; }

        public void CopyToClipboard(string text)
        {
            var pasteboard = NSPasteboard.GeneralPasteboard;
            // Clearing first takes ownership of the general pasteboard and drops the previous
            // types, which lets the new string be written.
            pasteboard.ClearContents();
            pasteboard.SetStringForType(text, NSPasteboard.NSPasteboardTypeString);
        }

        public void CopyTiffToClipboard(NSData data)
        {
            var pasteboard = NSPasteboard.GeneralPasteboard;
            pasteboard.ClearContents();
            pasteboard.SetDataForType(data, NSPasteboard.NSPasteboardTypeTIFF);
        }

        public string PasteFromClipboard()
        {
            var pasteboard = NSPasteboard.GeneralPasteboard;
            var pastedString = pasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString);
            // Returns an empty string instead of null when the pasteboard holds no text.
            return pastedString ?? string.Empty;
        }

        public override NSObject RepresentedObject {
            get {
                return base.RepresentedObject;
            }
            set {
                base.RepresentedObject = value;
            }
        }

        [Action("button1_clicked:")]
        private void button1_clicked(Foundation.NSObject sender)
        {
            LoadImage();
        }

        [Action("button2_clicked:")]
        private void button2_clicked(Foundation.NSObject sender)
        {
            ShowImage();
        }

        [Action("button3_clicked:")]
        private void button3_clicked(Foundation.NSObject sender)
        {
            try
            {
            // Steps run in order until one throws: the saved path is shown, then the image is
            // created, then the label changes, then TIFF data is copied. An exception is swallowed
            // silently, so the updates already made remain.
            string path = Foundation.NSUserDefaults.StandardUserDefaults.StringForKey("path");
            label2.StringValue = path;
            loadedImage = new NSImage(path);
            label1.StringValue = "クリップボードCopy済";
            CopyTiffToClipboard(loadedImage.AsTiff());
            }
            catch (Exception)
            {
            }
        }

        [Action("showHelp:")]
        private void ShowHelp(NSObject sender)
        {
            NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("https://www.vector.co.jp"));
        }
        
        public override void ViewDidAppear ()
        {
            base.ViewDidAppear();

            // ウィンドウが存在する場合にのみ処理を行う
            if (View.Window != null)
            {
                // Cocoa screen coordinates start at the bottom-left, so a y of screen height minus
                // window height puts the window's top edge at the screen's top. For example, a
                // 1080-high screen and a 600-high window give the origin (0, 480).
                CGRect screenFrame = NSScreen.MainScreen.Frame;
                CGPoint windowPoint = new CGPoint(0, screenFrame.Height - View.Window.Frame.Height);
                View.Window.SetFrameOrigin(windowPoint);
            }
            
            // メモリリークしないことの証明
            MakeSomeGarbage();

            // Display memory used before and after collection
            Console.WriteLine("Memory used before collection:       {0:N0}",
                System.GC.GetTotalMemory(false));

            // Collect all generations of memory
            System.GC.Collect();

            // Passing true makes GetTotalMemory wait for pending collection before it measures,
            // while the first reading used false and measured right away.
            Console.WriteLine("Memory used after full collection:   {0:N0}",
                System.GC.GetTotalMemory(true));
        }

        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();
            // The delegate gets the same data source instance, so the row count and cell contents
            // come from one list.
            tableview1.DataSource = dataSource;
            tableview1.Delegate = new MemberTableViewDelegate(dataSource);

            if(System.OperatingSystem.IsMacOS())
            {
                Console.WriteLine($"MacOS: {System.OperatingSystem.IsMacOS()}");
            }

            label1.StringValue = "画像未登録";
            Console.WriteLine("UTC時刻: " + System.DateTime.UtcNow.ToString());
            label3.StringValue = System.DateTime.Now.ToString();
            // This runtime description is overwritten just below whenever a saved path exists.
            label2.StringValue = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

            // Restores the image chosen in an earlier session. If no path was saved or the image
            // cannot be created, the exception is ignored and the labels keep whatever values were
            // set before the failing step.
            try
            {
                string path = Foundation.NSUserDefaults.StandardUserDefaults.StringForKey("path");
                label2.StringValue = path;
                loadedImage = new NSImage(path);
                label1.StringValue = "画像登録済";
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Opens a modal panel that accepts a single png, jpeg, jpg or tiff file. On success it
        /// replaces loadedImage and persists the path for ViewDidLoad and button3. On failure it
        /// shows a warning and logs the message.
        /// </summary>
        private void LoadImage()
        {
            var openPanel = new NSOpenPanel
            {
                Title = "ファイルを選択",
                AllowedFileTypes = new[] { "png", "jpeg", "jpg", "tiff" },
                AllowsMultipleSelection = false,
                CanChooseDirectories = false,
            };

            // A result of 1 means the user confirmed a choice, and cancelling leaves everything
            // unchanged.
            if (openPanel.RunModal() == 1)
            {
                string path = openPanel.Url.Path;

                try
                {
                    loadedImage = new NSImage(path);
                    label1.StringValue = "画像登録済";

                    // The path is stored only after the image was created without an exception, so
                    // a file that fails to load is never saved as the default.
                    Foundation.NSUserDefaults.StandardUserDefaults.SetString(path, "path");
                }
                catch (Exception ex)
                {
                    var alert = new NSAlert
                    {
                        MessageText = "ファイル読み込みエラー\r\n画像(png,jpeg,jpg,tiff)を登録して下さい",
                        AlertStyle = NSAlertStyle.Warning,
                    };
                    alert.RunModal();
                    Console.WriteLine("ファイル読み込みエラー: " + ex.Message);
                }
            }

        }

        private void ShowImage()
        {
            // Warns and returns early, which leaves the image view and labels untouched.
            if (loadedImage == null)
            {
                var alert = new NSAlert
                {
                    MessageText = "先に画像を登録してください \r\n画像(png,jpeg,jpg,tiff)",
                    AlertStyle = NSAlertStyle.Warning,
                };
                alert.RunModal();
                return;
            }

            imageview1.Image = loadedImage;
            label1.StringValue = "画像表示可";
        }

         static void  MakeSomeGarbage() 
        {
            // Each Version is unreachable as soon as it is made, which gives
            // the collection in ViewDidAppear 1000 objects to reclaim.
            for (int ctr = 0; ctr < maxGarbage; ctr++) {
                new Version();
            }
        }

        /// <summary>
        /// Disposes each outlet wrapper that is set and then nulls it, so calling this again does
        /// nothing for those outlets.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (imageview1 != null)
            {
                imageview1.Dispose();
                imageview1 = null;
            }

            if (label1 != null)
            {
                label1.Dispose();
                label1 = null;
            }

            if (label2 != null)
            {
                label2.Dispose();
                label2 = null;
            }

            if (label3 != null)
            {
                label3.Dispose();
                label3 = null;
            }
        }

        /// <summary>
        /// Inside ViewController this nested class, not the namespace-level one with the same name,
        /// is the type of the dataSource field and the type the delegate receives.
        /// </summary>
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
                // Reuses a cell registered under the identifier when the table has one, and
                // otherwise builds a borderless, read-only, transparent text field tagged with
                // that identifier so it can be reused later.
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

                // The cast to int is safe within the row range that GetRowCount reports, and the
                // column title decides which field fills the cell.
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
}
