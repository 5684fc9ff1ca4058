using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using ObjCRuntime;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace ImageLoaderViewer.Tests
{
    // Each test starts the built program as a user would, with HOME and TMPDIR in a fresh folder,
    // types its clicks on standard input and reads what it prints.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty home.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory().FullName;

        string Run(params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ImageLoaderViewer.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // HOME moves the NSUserDefaults JSON file, and TMPDIR moves Path.GetTempPath and so
            // the pasteboard folder, into the test's home.
            start.Environment["HOME"] = home;
            start.Environment["TMPDIR"] = home;
            using var process = Process.Start(start);
            process.StandardInput.Write(string.Concat(lines.Select(line => line + "\n")));
            // Closing input makes Console.ReadLine return null, which ends the click loop and
            // exits the program. Without it, ReadToEnd would wait forever.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Terminate exits with 0, so any other code means the program threw.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        // The windows as printed after the last click.
        static string Last(string output)
        {
            // Throws if nothing was printed with that title, because LastIndexOf gives -1.
            return output.Substring(output.LastIndexOf("[ViewController]"));
        }

        string MakeImage(string name)
        {
            string path = Path.Combine(home, name);
            using var image = new Image<Rgba32>(3, 2);
            // ImageSharp picks the encoder from the extension, so .jpeg and .png both work.
            image.Save(path);
            return path;
        }

        /// <summary>
        /// NSPasteboard keeps each type as a file named after it, so a TIFF copy lands here.
        /// </summary>
        string Pasted => Path.Combine(home, "NSPasteboard", "public.tiff");

        [Fact]
        public void StartShowsTheMainWindowAtTheTopLeft()
        {
            string output = Run();
            Assert.Contains("UTC時刻: ", output);
            Assert.Contains("Memory used after full collection:", output);
            Assert.Contains("[ViewController] origin (0, 500) size 480x400", output);
            // Substring(9) drops the two spaces and "label: ". The labels come in the storyboard's
            // element order.
            var labels = output.Split('\n').Where(line => line.StartsWith("  label: ")).Select(line => line.Substring(9)).ToArray();
            Assert.Equal("画像未登録", labels[0]);
            Assert.Equal(RuntimeInformation.FrameworkDescription, labels[1]);
            Assert.InRange(DateTime.Parse(labels[2]), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void MemberTableListsEveryMember()
        {
            var json = JsonDocument.Parse(typeof(AppDelegate).Assembly.GetManifestResourceStream("ImageLoaderViewer.Resources.members.json"));
            var members = json.RootElement.GetProperty("members").EnumerateArray();
            // The closing newline makes sure no extra row follows the last member.
            Assert.Contains("  table: Name | Category" + string.Concat(members.Select(m => $"\n    {m.GetProperty("name")} | {m.GetProperty("category")}")) + "\n", Run());
        }

        [Fact]
        public void LoadedImageIsRestoredAtTheNextStart()
        {
            string path = MakeImage("photo.jpeg");
            // The path answers the open panel's prompt, which reads the line after the click.
            Assert.Contains("label: 画像登録済", Last(Run("画像登録", path)));
            string restored = Run();
            // A second Run in the same home reads back the saved defaults.
            Assert.Contains("label: 画像登録済\n  label: " + path + "\n", restored);
        }

        [Fact]
        public void LoadOfNoImageAlertsAndCancelChangesNothing()
        {
            string text = Path.Combine(home, "note.png");
            File.WriteAllText(text, "no image");
            // The first load is a file that is not an image, the second is a missing file, and the
            // empty line cancels the third, so two alerts are expected.
            string output = Run("画像登録", text, "画像登録", Path.Combine(home, "missing.png"), "画像登録", "");
            // Splitting on a text and subtracting one counts how often it occurs.
            Assert.Equal(2, output.Split("[Warning] ファイル読み込みエラー").Length - 1);
            Assert.Equal(2, output.Split("\nファイル読み込みエラー: ").Length - 1);
            Assert.Contains("label: 画像未登録\n  label: " + RuntimeInformation.FrameworkDescription, Last(output));
            Assert.Contains("label: 画像未登録\n  label: " + RuntimeInformation.FrameworkDescription, Run());
        }

        [Fact]
        public void ShowDisplaysTheLoadedImage()
        {
            string output = Last(Run("画像登録", MakeImage("photo.png"), "画像表示"));
            Assert.Contains("image: 3x2", output);
            Assert.Contains("label: 画像表示可", output);
        }

        [Fact]
        public void CopyPutsTheSavedImageOnThePasteboardAsTiff()
        {
            string path = MakeImage("photo.png");
            Assert.Contains("label: クリップボードCopy済\n  label: " + path + "\n", Last(Run("画像登録", path, "クリップボードCopy")));
            using var image = Image.Load(Pasted, out IImageFormat format);
            Assert.Equal("TIFF", format.Name);
            Assert.Equal((3, 2), (image.Width, image.Height));
        }

        [Fact]
        public void ShowAndCopyBeforeAnyLoadChangeNothing()
        {
            string output = Run("画像表示", "クリップボードCopy");
            Assert.Contains("[Warning] 先に画像を登録してください", output);
            Assert.Contains("image: none\n  label: 画像未登録\n  label: " + RuntimeInformation.FrameworkDescription, Last(output));
            Assert.False(File.Exists(Pasted));
        }

        [Fact]
        public void GoneSavedFileIsShownButNotLoadedOrCopied()
        {
            string path = MakeImage("photo.png");
            Run("画像登録", path);
            File.Delete(path);
            Assert.Contains("label: 画像未登録\n  label: " + path + "\n", Last(Run("クリップボードCopy")));
            Assert.False(File.Exists(Pasted));
        }

        [Fact]
        public void HelpOpensTheWebSiteBehindThePreferencesWindow()
        {
            // Preferences... puts its window in front first, so Help, having no target, reaches
            // that window's controller first on the responder chain.
            Assert.Contains("Open URL: https://www.vector.co.jp\n", Run("Preferences...", "Help"));
        }

        [Fact]
        public void PreferencesShowsOneBlueWindow()
        {
            string output = Last(Run("Preferences...", "Preferences..."));
            Assert.Single(output.Split('\n'), line => line.StartsWith("[PreferencesWindowController]"));
            Assert.Contains("[PreferencesWindowController] origin (0, 0) size 480x270\n  background: blue\n", output);
        }

        [Fact]
        public void QuitAndEndOfInputWriteTheTimeAndEnd()
        {
            // Quit exits at once, so the later click is never read and gives no warning.
            Assert.DoesNotContain("[Warning]", Run("Quit", "画像表示"));
            Run();
            var files = Directory.GetFiles(home, "tmp*.tmp");
            // One file for the run ended by Quit and one for the run ended by end of input.
            Assert.Equal(2, files.Length);
            Assert.All(files, file => Assert.InRange(DateTime.Parse(File.ReadAllText(file)), DateTime.Now.AddMinutes(-1), DateTime.Now));
        }

        [Fact]
        public void ClipboardCallsGiveTheTextBack()
        {
            // Set in this process, because the pasteboard here runs in the test itself and not in
            // a child process.
            Environment.SetEnvironmentVariable("TMPDIR", home);
            // The non-public NativeHandle constructor is the one the storyboard loader calls.
            var controller = (ViewController)Activator.CreateInstance(typeof(ViewController), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { new NativeHandle() }, null);
            Assert.Equal("", controller.PasteFromClipboard());
            controller.CopyToClipboard("テキスト");
            Assert.Equal("テキスト", controller.PasteFromClipboard());
        }
    }
}
