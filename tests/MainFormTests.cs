/*
 * Each test builds a real main window from small pictures written to a fresh folder, then drives
 * it by calling its input handlers by name (drop, command keys, mouse clicks, link clicks) instead
 * of sending real input. Results are read back from the status label, the file cards, the convert
 * button and files on disk. Open must run before any other helper, because it installs the
 * synchronization context and shows the form. Conversions run asynchronously, so the tests pump
 * messages until the status or button text changes. Modal dialogs are answered by a forms timer
 * whose Tick runs inside the dialog's own message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IfcImage.Tests
{
    /// <summary>
    /// Drives the main window as a user would, under Xvfb: each test opens it with its own files.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// With no files the parameterless constructor is used. Show followed by one DoEvents lets
        /// queued layout and creation messages run before the test inspects any control.
        /// </summary>
        private static MainForm Open(params string[] files)
        {
            // Application.Run would install this; the awaited run and its progress post back here.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            MainForm form = files.Length == 0 ? new MainForm() : new MainForm(files);
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static string Status(MainForm form)
        {
            // The status label is the first left-middle aligned label whose parent also holds a
            // MiniProgressBar. First throws if the layout ever stops matching this rule.
            return TestSupport.All<Label>(form).First(l => l.Parent != null && l.Parent.Controls.OfType<MiniProgressBar>().Any() && l.TextAlign == System.Drawing.ContentAlignment.MiddleLeft).Text;
        }

        private static AccentButton ConvertButton(MainForm form)
        {
            // Single throws unless the form holds exactly one AccentButton, so adding another one
            // breaks every test that uses this helper.
            return TestSupport.All<AccentButton>(form).Single();
        }

        private static void Drop(MainForm form, params string[] paths)
        {
            // The drop carries the paths as a FileDrop string array, with Copy as both the allowed
            // effect and the effect. OnDragDrop is called directly, so no drag-enter step runs
            // first.
            DataObject data = new DataObject(DataFormats.FileDrop, paths);
            TestSupport.Call(form, "OnDragDrop", new DragEventArgs(data, 0, 10, 10, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        private static void Press(MainForm form, Keys keys)
        {
            // Only the key data matters here; the empty Message carries nothing.
            TestSupport.Call(form, "ProcessCmdKey", new Message(), keys);
        }

        [Fact]
        public void StartQueuesTheFilesGivenOnTheCommandLine()
        {
            string folder = TestSupport.NewFolder();
            using (MainForm form = Open(TestSupport.Picture(folder, "a.png", 8, 8), TestSupport.Picture(folder, "b.bmp", 8, 8)))
            {
                // Two queued files give the "2 files" label, two cards and an enabled button for
                // the default JPEG output.
                Assert.NotNull(TestSupport.LabelWith(form, "2 files"));
                Assert.Equal(2, TestSupport.All<FileCard>(form).Length);
                Assert.Equal("Convert to JPEG", ConvertButton(form).Text);
                Assert.True(ConvertButton(form).Enabled);
            }
        }

        [Fact]
        public void DropAddsOnlyNewImagesFromFoldersAndFiles()
        {
            string folder = TestSupport.NewFolder();
            string queued = TestSupport.Picture(folder, "one.png", 8, 8);
            TestSupport.Picture(folder, "two.png", 8, 8);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "text");
            using (MainForm form = Open(queued))
            {
                // The folder expands to one.png, two.png and notes.txt. one.png is already queued,
                // notes.txt is not an image and missing.png does not exist, so only two.png is
                // added, giving "Added 1 file."
                Drop(form, folder, Path.Combine(folder, "missing.png"));
                Assert.Equal("Added 1 file.", Status(form));
                Assert.Equal(new[] { "one.png", "two.png" }, TestSupport.All<FileCard>(form).Select(c => c.Item.FileName));

                // Dropping an already queued file again adds nothing, and the card count stays at
                // 2.
                Drop(form, queued);
                Assert.Equal("No new files were added.", Status(form));
                Assert.Equal(2, TestSupport.All<FileCard>(form).Length);
            }
        }

        [Fact]
        public void CardRemoveAndClearAllEmptyTheQueue()
        {
            string folder = TestSupport.NewFolder();
            using (MainForm form = Open(TestSupport.Picture(folder, "a.png", 8, 8), TestSupport.Picture(folder, "b.png", 8, 8)))
            {
                FileCard first = TestSupport.All<FileCard>(form)[0];
                // The "×" sits 14 pixels in from the card's right edge, 24 pixels wide, centred.
                int x = first.Width - (int)(26 * Theme.UiScale);
                TestSupport.Call(first, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x, first.Height / 2, 0));
                Assert.Equal("File removed.", Status(form));
                Assert.Equal("b.png", TestSupport.All<FileCard>(form).Single().Item.FileName);

                LinkLabel clear = TestSupport.All<LinkLabel>(form).First(l => l.Text == "Clear all");
                // Links[0] is the single link that spans the label's text.
                TestSupport.Call(clear, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(clear.Links[0]));
                Assert.Empty(TestSupport.All<FileCard>(form));
                Assert.Equal("Add files to convert", ConvertButton(form).Text);
                Assert.False(ConvertButton(form).Enabled);
            }
        }

        [Fact]
        public void FormatChoiceDrivesQualitySummaryAndButton()
        {
            string folder = TestSupport.NewFolder();
            using (MainForm form = Open(TestSupport.Picture(folder, "a.png", 8, 8), TestSupport.Picture(folder, "b.png", 8, 8)))
            {
                ComboBox[] combos = TestSupport.All<ComboBox>(form);
                // combos[0] is the format list and combos[1] the quality list, in the order All
                // returns them. PNG offers three qualities and defaults to Balanced, which is
                // compression 6.
                combos[0].SelectedItem = ImageOutputFormats.ById("png");
                Assert.Equal(3, combos[1].Items.Count);
                Assert.Equal("Balanced  —  compression 6", combos[1].SelectedItem.ToString());
                Assert.NotNull(TestSupport.LabelWith(form, "2 files  ·  PNG  ·  Balanced"));
                Assert.Equal("Convert to PNG", ConvertButton(form).Text);

                // BMP has no quality choice, so the quality list is disabled and the summary shows
                // "Default".
                combos[0].SelectedItem = ImageOutputFormats.ById("bmp");
                Assert.False(combos[1].Enabled);
                Assert.NotNull(TestSupport.LabelWith(form, "2 files  ·  BMP  ·  Default"));
            }
        }

        [Fact]
        public void CtrlEnterConvertsAndEscapeCancels()
        {
            string folder = TestSupport.NewFolder();
            using (MainForm form = Open(TestSupport.Picture(folder, "a.png", 8, 8), TestSupport.Picture(folder, "b.bmp", 8, 8)))
            {
                // Ctrl+Enter starts a run. Pump waits for the final status, and each output is
                // written beside its source with a .jpg extension.
                Press(form, Keys.Control | Keys.Enter);
                TestSupport.Pump(() => Status(form) == "Done — 2 files converted.");
                Assert.All(TestSupport.All<FileCard>(form), c => Assert.Equal(ImageItemState.Done, c.Item.State));
                Assert.True(File.Exists(Path.Combine(folder, "a.jpg")) && File.Exists(Path.Combine(folder, "b.jpg")));

                // A second run starts even though every card is already Done. Escape is pressed
                // while the button still reads "Cancel conversion". "anceled" matches the status
                // whether or not it is capitalised.
                Press(form, Keys.Control | Keys.Enter);
                Assert.Equal("Cancel conversion", ConvertButton(form).Text);
                Press(form, Keys.Escape);
                TestSupport.Pump(() => ConvertButton(form).Text == "Convert to JPEG");
                Assert.Contains("anceled", Status(form));
            }
        }

        [Fact]
        public void AboutListsTheFormatsAndClosesOnClose()
        {
            using (MainForm form = Open())
            {
                bool seen = false;
                // The About click is expected to block while the dialog is open. This timer,
                // ticking inside that dialog's loop, stops itself, records whether the format
                // count label is present and presses Close, so the click can return.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate
                {
                    AboutDialog about = Application.OpenForms.OfType<AboutDialog>().FirstOrDefault();
                    if (about == null || !about.Visible) return;
                    timer.Stop();
                    seen = TestSupport.All<Label>(about).Any(l => l.Text.StartsWith("70 output image formats"));
                    TestSupport.All<AccentButton>(about).Single(b => b.Text == "Close").PerformClick();
                };
                timer.Start();
                TestSupport.All<SoftButton>(form).Single(b => b.Text == "About").PerformClick();
                timer.Dispose();
                Assert.True(seen);
                Assert.Empty(Application.OpenForms.OfType<AboutDialog>());
            }
        }

        [Fact]
        public void ResultsShowTheErrorAndOpenExplorer()
        {
            string folder = TestSupport.NewFolder();
            // A text file with a .png name makes its conversion fail with the damaged-image
            // message.
            string bad = Path.Combine(folder, "broken.png");
            File.WriteAllText(bad, "not an image");
            // An explorer.exe of the test's own, first on PATH, notes each call it gets in a file.
            string tools = TestSupport.NewFolder();
            string explorer = Path.Combine(tools, "explorer.exe");
            string calls = Path.Combine(tools, "calls.txt");
            // The script appends its arguments as one line per call, so the line count equals the
            // number of calls. chmod makes it runnable.
            File.WriteAllText(explorer, "#!/bin/sh\necho \"$*\" >> \"" + calls + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + explorer + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is prepended here and restored in the finally block, so later tests see the
            // original search path.
            Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
            try
            {
                using (MainForm form = Open(TestSupport.Picture(folder, "a.png", 8, 8), bad))
                {
                    // a.png converts and broken.png fails. The button returning to its idle text
                    // marks the end of the run.
                    Press(form, Keys.Control | Keys.Enter);
                    TestSupport.Pump(() => ConvertButton(form).Text == "Convert to JPEG");
                    FileCard done = TestSupport.All<FileCard>(form)[0];
                    FileCard failed = TestSupport.All<FileCard>(form)[1];

                    // Mono's message box paints its text; it keeps it in the field msgbox_text.
                    string message = null;
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += delegate
                    {
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Conversion failed");
                        if (box == null || !box.Visible) return;
                        timer.Stop();
                        message = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                        box.Close();
                    };
                    timer.Start();
                    // A click at x=10 on the failed card opens the "Conversion failed" box. The
                    // timer reads its text and closes it, so the click returns.
                    TestSupport.Call(failed, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, failed.Height / 2, 0));
                    timer.Dispose();
                    Assert.Contains(bad, message);
                    Assert.Contains("Unsupported or damaged image file.", message);

                    // LayoutParts fills _openBounds before it is read, and the click lands at the
                    // centre of those bounds.
                    TestSupport.Call(done, "LayoutParts");
                    Rectangle open = (Rectangle)typeof(FileCard).GetField("_openBounds", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(done);
                    TestSupport.Call(done, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, open.X + open.Width / 2, open.Y + open.Height / 2, 0));
                    TestSupport.Pump(() => File.Exists(calls) && File.ReadAllLines(calls).Length == 1);
                    LinkLabel link = TestSupport.All<LinkLabel>(form).First(l => l.Text == "Open output folder");
                    TestSupport.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
                    TestSupport.Pump(() => File.ReadAllLines(calls).Length == 2);
                    // The card's open button asks for "/select," plus the output file. The link
                    // passes only the folder. Pump waits for each call to be written before the
                    // next step.
                    Assert.Equal(new[] { "/select," + Path.Combine(folder, "a.jpg"), folder }, File.ReadAllLines(calls));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void FormatsAreFoundByIdOrAlias()
        {
            // Lookup accepts aliases in any case. Unknown and blank ids give null.
            Assert.Equal("jpeg", ImageOutputFormats.ById("jpg").Id);
            Assert.Equal("tiff", ImageOutputFormats.ById("TIF").Id);
            Assert.Null(ImageOutputFormats.ById("nope"));
            Assert.Null(ImageOutputFormats.ById(" "));
        }

        [Fact]
        public void CardSizesAreShownInBinaryUnits()
        {
            // Binary units are used: 1536/1024 is 1.5 KB, and 3500000/1048576 is about 3.34, shown
            // as 3.3 MB. An exact 2 GB shows no decimal.
            Assert.Equal("512 B", Theme.FormatBytes(512));
            Assert.Equal("1.5 KB", Theme.FormatBytes(1536));
            Assert.Equal("3.3 MB", Theme.FormatBytes(3500000));
            Assert.Equal("2 GB", Theme.FormatBytes(2L * 1024 * 1024 * 1024));
        }
    }
}
