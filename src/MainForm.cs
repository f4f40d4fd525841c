/*
 * Builds and runs the converter's single window. It has a header, a workspace with a drop zone, a
 * queue of file cards and a settings card, and a footer with status and overall progress. Files
 * arrive from the open dialog, from drag and drop onto any wired control, or from the
 * constructor's path list, and AddFiles turns each new full path into an ImageItem paired with a
 * FileCard. The convert button puts the items, format, quality and output folder into a request
 * for ImageConversionEngine. Progress reports return through ApplyUpdate on the UI thread, and
 * FinishConversion shows the final summary. The _isConverting flag, set through SetBusyUi, blocks
 * the editing actions while a run is active, and all geometry is recomputed from design pixels
 * scaled by the screen DPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IfcImage
{
    /// <summary>
    /// Keeps two parallel lists, _items and _cards, in step. Each ImageItem added gets one
    /// FileCard, and a removal takes both out together.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Extensions used to filter the files inside a dropped or passed folder, compared without
        /// regard to case. A single file path is added whatever its extension, because only the
        /// folder branch of AddFiles consults this set.
        /// </summary>
        private static readonly HashSet<string> KnownMediaExtensions = new HashSet<string>(new[]
        {
            ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".apng", ".webp", ".avif", ".jxl",
            ".gif", ".bmp", ".dib", ".tif", ".tiff", ".ptif", ".tga", ".icb", ".vda", ".vst",
            ".ico", ".cur", ".psd", ".psb", ".svg", ".svgz", ".jp2", ".j2k", ".jpc", ".jng",
            ".mng", ".pnm", ".ppm", ".pgm", ".pbm", ".pam", ".pfm", ".phm", ".hdr", ".exr",
            ".dds", ".qoi", ".pcx", ".dcx", ".xbm", ".xpm", ".ras", ".sun", ".sgi", ".viff",
            ".xv", ".vips", ".miff", ".mtv", ".palm", ".pdb", ".wpg", ".wbmp", ".otb",
            ".picon", ".aai", ".avs", ".cin", ".dpx", ".fits", ".fts", ".fl32", ".ff", ".hrz",
            ".rgf", ".six", ".art", ".cal", ".cals", ".g4", ".ipl", ".vicar", ".ase", ".aseprite",
            ".pcd", ".heic", ".heif", ".dcm", ".dicom", ".xcf", ".cr2", ".cr3", ".nef", ".arw",
            ".dng", ".orf", ".rw2", ".raf", ".pef", ".srw", ".3fr", ".erf", ".mrw", ".raw"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Queue order as shown on screen; a copy of this list in the same order goes into the
        /// conversion request.
        /// </summary>
        private readonly List<ImageItem> _items = new List<ImageItem>();
        /// <summary>
        /// One card per item. RemoveItem finds a card by item reference, and ApplyUpdate finds it
        /// by the item's Index.
        /// </summary>
        private readonly List<FileCard> _cards = new List<FileCard>();
        private readonly ImageConversionEngine _engine = new ImageConversionEngine();
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Screen DPI divided by 96, set once in the constructor; with automatic scaling off, this
        /// is the only scaling applied to layout.
        /// </summary>
        private readonly float _scale;

        /// <summary>
        /// Converts a design pixel value to device pixels, rounding to nearest. At 144 DPI the
        /// scale is 1.5, so U(46f) gives 69, while U(27f) gives 40.5, which Math.Round's default
        /// to-even rounding turns into 40.
        /// </summary>
        private int U(float designPixels)
        {
            return (int)Math.Round(designPixels * _scale);
        }

        private readonly Panel _header = new Panel();
        private readonly Panel _main = new Panel();
        private readonly Panel _footer = new Panel();
        private readonly LogoMark _logo = new LogoMark();
        private readonly Label _titleLabel;
        private readonly Label _subtitleLabel;
        private readonly Pill _portablePill = new Pill();
        private readonly SoftButton _aboutButton = new SoftButton();

        private readonly DropZone _dropZone = new DropZone();
        private readonly Label _queueLabel;
        private readonly Label _queueCount;
        private readonly LinkLabel _clearLink;
        private readonly FlowLayoutPanel _queue = new FlowLayoutPanel();

        private readonly CardPanel _settings = new CardPanel();
        private readonly Label _sectionConversion;
        private readonly Label _formatLabel;
        private readonly ComboBox _formatCombo = new ComboBox();
        private readonly ComboArrow _formatArrow = new ComboArrow();
        private readonly Label _formatDescription;
        private readonly Label _qualityLabel;
        private readonly ComboBox _qualityCombo = new ComboBox();
        private readonly ComboArrow _qualityArrow = new ComboArrow();
        private readonly Panel _divider = new Panel();
        private readonly Label _sectionSave;
        private readonly CardPanel _pathBox = new CardPanel();
        private readonly Label _outputPathLabel;
        private readonly SoftButton _browseFolder = new SoftButton();
        private readonly LinkLabel _resetFolder;
        private readonly InfoNote _infoNote = new InfoNote();
        private readonly Label _summaryLabel;
        private readonly AccentButton _convertButton = new AccentButton();

        private readonly Label _statusLabel;
        private readonly StatusDot _statusDot = new StatusDot();
        private readonly Label _progressLabel;
        private readonly MiniProgressBar _overallBar = new MiniProgressBar();
        private readonly LinkLabel _openFolderLink;

        /// <summary>
        /// The field initializer sets the starting format. The constructor's SelectedIndex = 0 runs
        /// while _initializing is true, so the change handler ignores it.
        /// </summary>
        private ImageOutputFormat _format = ImageOutputFormats.All[0];
        /// <summary>
        /// Set by PopulateQualities to the format's default and by the quality combo handler. The
        /// convert click replaces a null value with the format's DefaultPreset.
        /// </summary>
        private ImageQualityPreset _quality;
        /// <summary>
        /// Null or blank means each converted file is saved next to its source; otherwise it holds
        /// the folder picked in the browse dialog.
        /// </summary>
        private string _customOutputFolder;
        /// <summary>
        /// Folder targeted by the open-folder link; only FinishConversion sets it, and ClearQueue
        /// leaves its value in place even though it disables the link.
        /// </summary>
        private string _lastOutputFolder;
        /// <summary>
        /// Only ever increases across adds and removals, so each item's Index stays unique after
        /// others are removed; ApplyUpdate matches reports to items by this Index, not by list
        /// position.
        /// </summary>
        private int _nextIndex;
        /// <summary>
        /// True for the whole constructor, so layout methods and the format combo handler do
        /// nothing until every control exists and the quality list is filled.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Set while PopulateQualities refills the quality list, so the SelectedIndexChanged events
        /// raised by clearing and reselecting are ignored.
        /// </summary>
        private bool _updatingQualities;
        private bool _isConverting;
        private bool _showOverall;
        /// <summary>
        /// Set once the form has agreed to close; after that, progress reports and the awaited
        /// result no longer update controls.
        /// </summary>
        private volatile bool _closing;
        /// <summary>
        /// A new source is created for each run and disposed in the click handler's finally block;
        /// null whenever no run is active.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Kept so FormClosing can wait briefly on a running conversion; cleared when the run ends.
        /// </summary>
        private Task<ImageConversionSummary> _activeTask;

        /// <summary>
        /// Builds every control, wires events, selects the first format and lays out once, then
        /// adds any paths given at start. Those files are added last so that their cards go into
        /// the finished layout with live handlers.
        /// </summary>
        public MainForm(string[] initialFiles = null)
        {
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Reads the horizontal DPI of the screen device context (window handle zero) to
                // derive the scale factor.
                _scale = probe.DpiX / 96f;
            }
            // Guards against a zero or negative DPI reading, which would shrink every size
            // returned by U to nothing.
            if (_scale <= 0f) _scale = 1f;
            Theme.UiScale = _scale;

            // Tooltip timings in milliseconds: shown after 450, hidden after 15000, and 120
            // between neighbouring controls; ShowAlways lets them appear while the form is
            // inactive.
            _toolTip.AutoPopDelay = 15000;
            _toolTip.InitialDelay = 450;
            _toolTip.ReshowDelay = 120;
            _toolTip.ShowAlways = true;

            Text = "IFC NXT - Image File Converter";
            StartPosition = FormStartPosition.CenterScreen;
            // Client area of 1040 by 680 design pixels; the minimum keeps the height at 680 but
            // allows narrowing to 960, converted from a client size to a window size.
            ClientSize = new Size(U(1040f), U(680f));
            MinimumSize = SizeFromClientSize(new Size(U(960f), U(680f)));
            BackColor = Theme.Background;
            Font = Theme.Font(9f);
            // Automatic scaling is off, so Windows Forms does not rescale controls on top of the
            // sizes computed through U.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            KeyPreview = true;
            AllowDrop = true;

            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // The executable icon is optional; the form still works without it.
            }

            _header.BackColor = Theme.HeaderBackground;
            _main.BackColor = Theme.Background;
            _footer.BackColor = Theme.HeaderBackground;

            // The header draws a one-pixel border along its bottom edge and the footer along its
            // top edge, separating both from the workspace.
            _header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(Theme.Border, 1f))
                {
                    e.Graphics.DrawLine(border, 0, _header.Height - 1, _header.Width, _header.Height - 1);
                }
            };

            _footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(Theme.Border, 1f))
                {
                    e.Graphics.DrawLine(border, 0, 0, _footer.Width, 0);
                }
            };

            _titleLabel = MakeLabel("IFC NXT - Image File Converter", Theme.Semibold(15.5f), Theme.TextPrimary);
            _subtitleLabel = MakeLabel("Fast, offline image conversion for Windows 10 & 11", Theme.Font(9.25f), Theme.TextSecondary);
            _portablePill.Text = "PORTABLE  ·  NO INSTALL";
            _portablePill.Font = Theme.Semibold(8f);
            _portablePill.ForeColor = Theme.Accent;
            _aboutButton.Text = "About";
            _aboutButton.Font = Theme.Font(8.75f);
            _aboutButton.SurfaceColor = Theme.HeaderBackground;
            _aboutButton.Click += delegate(object s, EventArgs e) { ShowAbout(); };

            _header.Controls.Add(_logo);
            _header.Controls.Add(_titleLabel);
            _header.Controls.Add(_subtitleLabel);
            _header.Controls.Add(_portablePill);
            _header.Controls.Add(_aboutButton);

            // The queue header labels sit directly on the workspace panel, so they take its
            // background instead of MakeLabel's white default.
            _queueLabel = MakeLabel("QUEUE", Theme.Semibold(8f), Theme.TextMuted);
            _queueLabel.BackColor = Theme.Background;
            _queueCount = MakeLabel(string.Empty, Theme.Font(8.25f), Theme.TextMuted);
            _queueCount.BackColor = Theme.Background;
            _clearLink = MakeLink("Clear all", 8.5f, Theme.TextSecondary);
            _clearLink.BackColor = Theme.Background;
            _clearLink.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { ClearQueue(); };

            // A vertical, non-wrapping, scrolling list. Card widths are set by
            // UpdateQueueCardWidths, which also runs whenever the panel resizes.
            _queue.AutoScroll = true;
            _queue.FlowDirection = FlowDirection.TopDown;
            _queue.WrapContents = false;
            _queue.BackColor = Theme.Background;
            _queue.Padding = new Padding(0);
            _queue.Margin = new Padding(0);
            _queue.SizeChanged += delegate(object s, EventArgs e) { UpdateQueueCardWidths(); };

            // The drop zone asks for the file dialog through this event; Ctrl+O calls the same
            // BrowseFiles.
            _dropZone.BrowseRequested += delegate(object s, EventArgs e) { BrowseFiles(); };
            _main.Controls.Add(_dropZone);
            _main.Controls.Add(_queueLabel);
            _main.Controls.Add(_queueCount);
            _main.Controls.Add(_clearLink);
            _main.Controls.Add(_queue);

            _settings.FillColor = Theme.Surface;
            _settings.BorderColor = Theme.Border;
            _settings.CornerRadius = 14;

            _sectionConversion = MakeSection("CONVERSION");
            _formatLabel = MakeFieldLabel("Output format");
            _formatDescription = MakeLabel(string.Empty, Theme.Font(8.4f), Theme.TextSecondary);
            _formatDescription.AutoEllipsis = true;
            _qualityLabel = MakeFieldLabel("Quality");
            _divider.BackColor = Theme.Border;
            _sectionSave = MakeSection("SAVE TO");
            _summaryLabel = MakeLabel(string.Empty, Theme.Font(8.4f), Theme.TextMuted);
            _summaryLabel.TextAlign = ContentAlignment.MiddleLeft;
            _summaryLabel.AutoEllipsis = true;

            // Both combos are drawn by Combo_DrawItem. ConfigureCombo sets raw pixel item and
            // drop-down heights, and the scaled values below replace them.
            ConfigureCombo(_formatCombo, "Output format");
            ConfigureCombo(_qualityCombo, "Quality");
            _formatCombo.ItemHeight = U(27f);
            _qualityCombo.ItemHeight = U(27f);
            _formatCombo.DropDownHeight = U(420f);
            _qualityCombo.DropDownHeight = U(300f);
            // The format items are the format objects themselves; Combo_DrawItem paints their
            // ToString text, and the label shows how many there are.
            _formatCombo.Items.AddRange(ImageOutputFormats.All.Cast<object>().ToArray());
            _formatLabel.Text = "Output format  ·  " + ImageOutputFormats.All.Count + " options";
            _formatCombo.SelectedIndexChanged += new EventHandler(FormatCombo_SelectedIndexChanged);
            _qualityCombo.SelectedIndexChanged += new EventHandler(QualityCombo_SelectedIndexChanged);

            // The path box and its label share one fill colour. Clicking either of them, or the
            // browse button, opens the folder picker.
            _pathBox.FillColor = Color.FromArgb(249, 251, 254);
            _pathBox.BorderColor = Theme.Border;
            _pathBox.CornerRadius = 9;
            _pathBox.Cursor = Cursors.Hand;
            _pathBox.Click += delegate(object s, EventArgs e) { BrowseOutputFolder(); };

            _outputPathLabel = new Label();
            _outputPathLabel.AutoSize = false;
            _outputPathLabel.AutoEllipsis = true;
            _outputPathLabel.BackColor = Color.FromArgb(249, 251, 254);
            _outputPathLabel.ForeColor = Theme.TextSecondary;
            _outputPathLabel.Font = Theme.Font(8.7f);
            _outputPathLabel.TextAlign = ContentAlignment.MiddleLeft;
            _outputPathLabel.UseMnemonic = false;
            _outputPathLabel.Cursor = Cursors.Hand;
            _outputPathLabel.Click += delegate(object s, EventArgs e) { BrowseOutputFolder(); };
            _pathBox.Controls.Add(_outputPathLabel);

            _browseFolder.Text = "Browse folder…";
            _browseFolder.SurfaceColor = Theme.Surface;
            _browseFolder.Click += delegate(object s, EventArgs e) { BrowseOutputFolder(); };

            // The reset link returns to saving next to each source file. Its Enabled state follows
            // whether a custom folder is set and is refreshed in UpdateOutputFolderLabel,
            // LayoutSettings and SetBusyUi.
            _resetFolder = MakeLink("Use source folder", 8.5f, Theme.Accent);
            _resetFolder.TextAlign = ContentAlignment.MiddleRight;
            _resetFolder.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { ResetOutputFolder(); };

            _infoNote.Text = "Originals are never overwritten. Converted images are saved with a unique name.";
            // Starts disabled with a prompt. UpdateSummary enables and renames it once the queue
            // has items, and SetBusyUi turns it into a cancel button during a run.
            _convertButton.Text = "Add files to convert";
            _convertButton.Enabled = false;
            _convertButton.SurfaceColor = Theme.Surface;
            _convertButton.CornerRadius = 11;
            _convertButton.Click += new EventHandler(ConvertButton_Click);

            _settings.Controls.Add(_sectionConversion);
            _settings.Controls.Add(_formatLabel);
            _settings.Controls.Add(_formatCombo);
            _settings.Controls.Add(_formatDescription);
            _settings.Controls.Add(_qualityLabel);
            _settings.Controls.Add(_qualityCombo);
            _settings.Controls.Add(_divider);
            _settings.Controls.Add(_sectionSave);
            _settings.Controls.Add(_pathBox);
            _settings.Controls.Add(_browseFolder);
            _settings.Controls.Add(_resetFolder);
            _settings.Controls.Add(_infoNote);
            _settings.Controls.Add(_summaryLabel);
            _settings.Controls.Add(_convertButton);
            // Each arrow overlay gets its combo as Target and is raised above the other controls
            // in z-order. LayoutSettings places it over the right end of that combo.
            _formatArrow.Target = _formatCombo;
            _qualityArrow.Target = _qualityCombo;
            _settings.Controls.Add(_formatArrow);
            _settings.Controls.Add(_qualityArrow);
            _formatArrow.BringToFront();
            _qualityArrow.BringToFront();
            _main.Controls.Add(_settings);

            _statusLabel = MakeLabel("Ready. Drop image files to get started.", Theme.Font(9f), Theme.TextPrimary);
            _statusLabel.AutoEllipsis = true;
            _progressLabel = MakeLabel(string.Empty, Theme.Semibold(8.5f), Theme.TextSecondary);
            _progressLabel.TextAlign = ContentAlignment.MiddleRight;
            _openFolderLink = MakeLink("Open output folder", 9f, Theme.Accent);
            _openFolderLink.TextAlign = ContentAlignment.MiddleRight;
            // Applies the disabled, muted colours before any conversion has produced a folder to
            // open.
            SetOpenFolderEnabled(false);
            _openFolderLink.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { OpenOutputFolder(); };

            _footer.Controls.Add(_statusDot);
            _footer.Controls.Add(_statusLabel);
            _footer.Controls.Add(_overallBar);
            _footer.Controls.Add(_progressLabel);
            _footer.Controls.Add(_openFolderLink);

            // No docking is used: LayoutAll positions all three panels explicitly, so the add
            // order only affects z-order.
            Controls.Add(_main);
            Controls.Add(_header);
            Controls.Add(_footer);

            // Runs while _initializing is still true, so FormatCombo_SelectedIndexChanged returns
            // early; PopulateQualities is then called directly for the first format.
            _formatCombo.SelectedIndex = 0;
            PopulateQualities();
            // From here on, layout and the combo handlers are live; the footer's bar and percent
            // stay hidden until a run shows them.
            _initializing = false;
            _showOverall = false;
            _overallBar.Visible = false;
            _progressLabel.Visible = false;
            UpdateOutputFolderLabel();
            UpdateSummary();
            // Walks the control tree built above so that a drop anywhere in the window reaches
            // AddFiles; FileCards created later are wired one by one in AddFiles.
            WireDropTree(this);
            // LayoutAll is called directly below because earlier size changes happened while
            // _initializing made layout return early.
            Resize += delegate(object s, EventArgs e) { LayoutAll(); };
            FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
            LayoutAll();

            // Start-up paths, such as the arguments Program passes on, go through the same
            // AddFiles logic as drops, including folder expansion and duplicate checks.
            if (initialFiles != null && initialFiles.Length > 0)
            {
                AddFiles(initialFiles);
            }
        }

        /// <summary>
        /// Shared label factory: fixed size, a white background for the settings card, and
        /// UseMnemonic off so that an ampersand in a file name or path shows literally.
        /// </summary>
        private static Label MakeLabel(string text, Font font, Color color)
        {
            return new Label { Text = text, AutoSize = false, BackColor = Color.White, ForeColor = color, Font = font, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        }

        private static Label MakeSection(string text)
        {
            return MakeLabel(text, Theme.Semibold(8f), Theme.TextMuted);
        }

        private static Label MakeFieldLabel(string text)
        {
            return MakeLabel(text, Theme.Font(9f), Theme.TextPrimary);
        }

        /// <summary>
        /// Every link state uses the same colour, so links don't change colour after a click;
        /// disabled links turn muted.
        /// </summary>
        private static LinkLabel MakeLink(string text, float size, Color color)
        {
            return new LinkLabel { Text = text, AutoSize = false, BackColor = Color.White, LinkColor = color, ActiveLinkColor = color, VisitedLinkColor = color, DisabledLinkColor = Theme.TextMuted, LinkBehavior = LinkBehavior.HoverUnderline, Font = Theme.Font(size), TextAlign = ContentAlignment.MiddleLeft, TabStop = true };
        }

        /// <summary>
        /// DropDownList makes the combo selection-only. Owner drawing with a fixed item height lets
        /// Combo_DrawItem paint every row, and IntegralHeight off lets DropDownHeight apply
        /// exactly.
        /// </summary>
        private static void ConfigureCombo(ComboBox combo, string accessibleName)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Theme.FieldFill;
            combo.ForeColor = Theme.TextPrimary;
            combo.Font = Theme.Font(9.5f);
            combo.IntegralHeight = false;
            combo.DropDownHeight = 300;
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = 27;
            combo.AccessibleName = accessibleName;
            combo.DrawItem += Combo_DrawItem;
        }

        /// <summary>
        /// Paints one row: a soft accent fill when selected and white otherwise, with text inset 9
        /// unscaled pixels on each side and cut with an ellipsis. A negative index means there is
        /// no item to draw and is skipped.
        /// </summary>
        private static void Combo_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            ComboBox combo = (ComboBox)sender;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color background = selected ? Theme.AccentSoft : Color.White;
            Color textColor = !combo.Enabled ? Theme.TextMuted : (selected ? Theme.AccentDark : Theme.TextPrimary);
            using (SolidBrush bg = new SolidBrush(background))
            {
                e.Graphics.FillRectangle(bg, e.Bounds);
            }

            object entry = combo.Items[e.Index];
            // A null entry draws as an empty row instead of throwing.
            string text = (entry == null ? null : entry.ToString()) ?? string.Empty;
            Rectangle textRect = new Rectangle(e.Bounds.X + 9, e.Bounds.Y, e.Bounds.Width - 18, e.Bounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                text,
                combo.Font,
                textRect,
                textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Places the header, footer and workspace from the current client size. Skipped during
        /// construction and whenever the client area is under 100 pixels in either direction, as
        /// when the window is minimized.
        /// </summary>
        private void LayoutAll()
        {
            if (_initializing) return;
            int clientWidth = ClientSize.Width;
            int clientHeight = ClientSize.Height;
            if (clientWidth < 100 || clientHeight < 100) return;

            // Header of 84 and footer of 58 design pixels; the workspace takes the rest, which is
            // 538 pixels at scale 1 with the 680-pixel height.
            int headerHeight = U(84f);
            int footerHeight = U(58f);

            _header.SetBounds(0, 0, clientWidth, headerHeight);
            _footer.SetBounds(0, clientHeight - footerHeight, clientWidth, footerHeight);
            _main.SetBounds(0, headerHeight, clientWidth, clientHeight - headerHeight - footerHeight);

            _logo.SetBounds(U(28f), U(19f), U(46f), U(46f));
            _titleLabel.SetBounds(U(88f), U(17f), U(500f), U(30f));
            _subtitleLabel.SetBounds(U(89f), U(48f), U(600f), U(22f));
            // The pill ends 28 pixels from the right edge, and the About button sits 10 pixels to
            // its left. At 1040 wide and scale 1, the pill starts at 824 and the button at 752.
            _portablePill.SetBounds(clientWidth - U(28f) - U(188f), U(28f), U(188f), U(27f));
            _aboutButton.SetBounds(clientWidth - U(28f) - U(188f) - U(10f) - U(62f), U(28f), U(62f), U(27f));

            LayoutFooter();
            LayoutWorkspace();
        }

        /// <summary>
        /// Lays out the footer from right to left: the link, then a 42-pixel percent label 14
        /// pixels before it, then the 132-pixel bar 12 pixels further left. The status text fills
        /// the gap up to the bar, with a minimum of 120. At 1040 wide and scale 1, the link starts
        /// at 852, the label at 796 and the bar at 652, and the status label is 590 wide.
        /// </summary>
        private void LayoutFooter()
        {
            int width = _footer.ClientSize.Width;
            _statusDot.SetBounds(U(28f), U(25f), U(9f), U(9f));
            _openFolderLink.SetBounds(width - U(28f) - U(160f), U(17f), U(160f), U(24f));
            int barWidth = U(132f);
            int progressRight = _openFolderLink.Left - U(14f);
            _progressLabel.SetBounds(progressRight - U(42f), U(16f), U(42f), U(24f));
            _overallBar.SetBounds(progressRight - U(42f) - U(12f) - barWidth, U(27f), barWidth, U(6f));
            _statusLabel.SetBounds(U(46f), U(16f), Math.Max(U(120f), _overallBar.Left - U(62f)), U(26f));

            // Visibility follows _showOverall each time the footer is laid out, so callers change
            // the flag and then call LayoutFooter to apply it.
            _overallBar.Visible = _showOverall;
            _progressLabel.Visible = _showOverall;
        }

        /// <summary>
        /// Splits the workspace into a queue column on the left and the settings card on the right.
        /// With an empty queue, the drop zone fills the whole column. With items, it shrinks to a
        /// strip, and the queue header and list appear below it.
        /// </summary>
        private void LayoutWorkspace()
        {
            if (_initializing) return;
            int padX = U(28f);
            int padTop = U(22f);
            int padRight = U(28f);
            int padBottom = U(14f);
            int settingsWidth = U(344f);
            int gap = U(22f);
            // The content rectangle is the main panel minus its padding, but never smaller than
            // 200 by 200 design pixels.
            Rectangle content = new Rectangle(padX, padTop, Math.Max(U(200f), _main.ClientSize.Width - padX - padRight), Math.Max(U(200f), _main.ClientSize.Height - padTop - padBottom));
            // Content narrower than 900 gets a 320-pixel card instead of 344. At scale 1 with a
            // 1040 window, content is 984 wide, so the card stays 344 and the queue column gets
            // 984 - 344 - 22 = 618.
            if (content.Width < U(900f)) settingsWidth = U(320f);
            int queueWidth = Math.Max(U(260f), content.Width - settingsWidth - gap);
            // The settings card is right-aligned and full height, and its inner layout runs right
            // away because it depends on the card's new size.
            _settings.SetBounds(content.Right - settingsWidth, content.Top, settingsWidth, content.Height);
            LayoutSettings();

            bool hasQueue = _items.Count > 0;
            _queueLabel.Visible = hasQueue;
            _queueCount.Visible = hasQueue;
            _clearLink.Visible = hasQueue;
            _queue.Visible = hasQueue;

            if (!hasQueue)
            {
                _dropZone.SetBounds(content.Left, content.Top, queueWidth, content.Height);
                return;
            }

            // With a queue, the drop strip is 84 pixels high. The queue header sits 14 pixels
            // below it, and the card list starts 32 pixels below the header and runs to the
            // content bottom, at least 40 pixels high.
            int dropHeight = U(84f);
            _dropZone.SetBounds(content.Left, content.Top, queueWidth, dropHeight);
            int headerY = _dropZone.Bottom + U(14f);
            _queueLabel.SetBounds(content.Left, headerY, U(76f), U(22f));
            _queueCount.SetBounds(content.Left + U(84f), headerY, U(100f), U(22f));
            _clearLink.SetBounds(content.Left + queueWidth - U(76f), headerY, U(76f), U(22f));
            int queueY = headerY + U(32f);
            _queue.SetBounds(content.Left, queueY, queueWidth, Math.Max(U(40f), content.Bottom - queueY));
            // Card widths are refreshed here as well, because SizeChanged only fires when the
            // queue's size actually changes, not when cards are added at the same size.
            UpdateQueueCardWidths();
        }

        /// <summary>
        /// Places the fields from the top down, and the note, summary and button from the bottom
        /// up, so extra height goes between the folder buttons and the note. Skipped while the card
        /// is under 100 design pixels in either direction.
        /// </summary>
        private void LayoutSettings()
        {
            int width = _settings.ClientSize.Width;
            int height = _settings.ClientSize.Height;
            if (width < U(100f) || height < U(100f)) return;
            int left = U(22f);
            int innerWidth = width - U(44f);

            _sectionConversion.SetBounds(left, U(22f), innerWidth, U(16f));
            _formatLabel.SetBounds(left, U(48f), innerWidth, U(17f));
            _formatCombo.SetBounds(left, U(66f), innerWidth, U(32f));
            // Each arrow overlay is 52 wide and starts 50 from its combo's right edge, so it
            // overhangs the combo by 2 pixels and matches its height.
            _formatArrow.SetBounds(_formatCombo.Right - U(50f), _formatCombo.Top, U(52f), _formatCombo.Height);
            _formatDescription.SetBounds(left, U(102f), innerWidth, U(18f));
            _qualityLabel.SetBounds(left, U(130f), innerWidth, U(17f));
            _qualityCombo.SetBounds(left, U(148f), innerWidth, U(32f));
            _qualityArrow.SetBounds(_qualityCombo.Right - U(50f), _qualityCombo.Top, U(52f), _qualityCombo.Height);
            _divider.SetBounds(left, U(196f), innerWidth, Math.Max(1, U(1f)));
            _sectionSave.SetBounds(left, U(214f), innerWidth, U(16f));
            _pathBox.SetBounds(left, U(234f), innerWidth, U(40f));
            // Coordinates inside the path box: 12 pixels of padding on each side and the box's
            // full 40-pixel height.
            _outputPathLabel.SetBounds(U(12f), 0, innerWidth - U(24f), U(40f));
            _browseFolder.SetBounds(left, U(284f), U(166f), U(32f));
            _resetFolder.SetBounds(left + U(174f), U(284f), innerWidth - U(174f), U(32f));

            // Bottom stack at scale 1: the workspace of 538 minus 22 and 14 padding gives a
            // 502-pixel card. That puts the button at 432, the summary at 404 and the note at 330,
            // which leaves 14 pixels below the folder buttons, whose bottom is at 316.
            int buttonY = height - U(22f) - U(48f);
            int summaryY = buttonY - U(10f) - U(18f);
            int noteY = summaryY - U(12f) - U(62f);
            _infoNote.SetBounds(left, noteY, innerWidth, U(62f));
            _summaryLabel.SetBounds(left, summaryY, innerWidth, U(18f));
            _convertButton.SetBounds(left, buttonY, innerWidth, U(48f));
            // The reset link's enabled state is refreshed on every layout, which is why
            // BrowseOutputFolder and ResetOutputFolder call LayoutSettings after changing the
            // folder.
            bool hasCustomFolder = !String.IsNullOrWhiteSpace(_customOutputFolder);
            _resetFolder.Enabled = hasCustomFolder && !_isConverting;
        }

        /// <summary>
        /// Ignored during a run. The first filter lists the same extensions as
        /// KnownMediaExtensions; choosing All files can still add any file, because single files
        /// are not checked against that set.
        /// </summary>
        private void BrowseFiles()
        {
            if (_isConverting) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Add image files";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                dialog.Filter = "All supported images|*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.apng;*.webp;*.avif;*.jxl;*.gif;*.bmp;*.dib;*.tif;*.tiff;*.ptif;*.tga;*.icb;*.vda;*.vst;*.ico;*.cur;*.psd;*.psb;*.svg;*.svgz;*.jp2;*.j2k;*.jpc;*.jng;*.mng;*.pnm;*.ppm;*.pgm;*.pbm;*.pam;*.pfm;*.phm;*.hdr;*.exr;*.dds;*.qoi;*.pcx;*.dcx;*.xbm;*.xpm;*.ras;*.sun;*.sgi;*.viff;*.xv;*.vips;*.miff;*.mtv;*.palm;*.pdb;*.wpg;*.wbmp;*.otb;*.picon;*.aai;*.avs;*.cin;*.dpx;*.fits;*.fts;*.fl32;*.ff;*.hrz;*.rgf;*.six;*.art;*.cal;*.cals;*.g4;*.ipl;*.vicar;*.ase;*.aseprite;*.pcd;*.heic;*.heif;*.dcm;*.dicom;*.xcf;*.cr2;*.cr3;*.nef;*.arw;*.dng;*.orf;*.rw2;*.raf;*.pef;*.srw;*.3fr;*.erf;*.mrw;*.raw|Common images|*.jpg;*.jpeg;*.png;*.webp;*.avif;*.jxl;*.gif;*.bmp;*.tif;*.tiff;*.tga;*.ico;*.psd;*.svg;*.jp2;*.heic;*.heif;*.raw;*.dng|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddFiles(dialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Adds files and folders to the queue, ignoring blank entries. Each path is made absolute:
        /// a folder contributes its top-level files with known extensions, a file is taken as is,
        /// and anything else counts as skipped. Duplicates are caught case-insensitively, both
        /// against the queue and within the same call. Dropping a.png twice along with a missing
        /// path adds one card and skips two.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            if (_isConverting || paths == null) return;
            // Queued inputs are normalised with SafeFullPath, so a stored path that no longer
            // resolves still takes part in the comparison as its raw text.
            HashSet<string> existing = new HashSet<string>(_items.Select(delegate(ImageItem i) { return SafeFullPath(i.InputPath); }), StringComparer.OrdinalIgnoreCase);
            List<string> added = new List<string>();
            int skipped = 0;

            foreach (string input in paths)
            {
                if (String.IsNullOrWhiteSpace(input)) continue;
                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(input);
                }
                catch
                {
                    skipped++;
                    continue;
                }

                if (Directory.Exists(fullPath))
                {
                    // A folder that cannot be listed counts as one skipped entry however many
                    // files it holds; files already taken from it before the failure stay added.
                    try
                    {
                        foreach (string file in Directory.EnumerateFiles(fullPath, "*", SearchOption.TopDirectoryOnly))
                        {
                            if (!KnownMediaExtensions.Contains(Path.GetExtension(file))) continue;
                            string full = Path.GetFullPath(file);
                            if (existing.Add(full)) added.Add(full); else skipped++;
                        }
                    }
                    catch
                    {
                        skipped++;
                    }
                }
                else if (File.Exists(fullPath))
                {
                    if (existing.Add(fullPath)) added.Add(fullPath); else skipped++;
                }
                else
                {
                    skipped++;
                }
            }

            // When nothing new was found, the status says whether entries were rejected or the
            // input was empty, and the queue and footer are left untouched.
            if (added.Count == 0)
            {
                SetStatus(skipped > 0 ? "No new files were added." : "No files were found.", Theme.TextMuted);
                return;
            }

            foreach (string path in added)
            {
                // Each new item takes the next running index. Its card is 82 design pixels tall
                // with an 8-pixel gap below, and its four events are bound to this item through
                // the captured loop variable.
                ImageItem item = new ImageItem(_nextIndex++, path);
                _items.Add(item);
                FileCard card = new FileCard(item);
                card.Height = U(82f);
                card.Margin = new Padding(0, 0, 0, U(8f));
                card.RemoveRequested += delegate(object s, EventArgs e) { RemoveItem(item); };
                card.DetailsRequested += delegate(object s, EventArgs e) { ShowItemError(item); };
                card.OpenRequested += delegate(object s, EventArgs e) { OpenOutputFile(item); };
                card.ViewRequested += delegate(object s, EventArgs e) { ViewOutput(item); };
                _cards.Add(card);
                _queue.Controls.Add(card);
                _toolTip.SetToolTip(card, item.InputPath);
                // These cards are created after WireDropTree ran, so each one needs its own drop
                // handlers for drops onto the list to work.
                AttachDrop(card);
            }

            // Adding files hides the previous run's bar and percent. The open-folder link stays
            // enabled only if the last output folder still exists.
            _showOverall = false;
            _overallBar.Value = 0;
            _progressLabel.Text = string.Empty;
            SetOpenFolderEnabled(!String.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder));
            LayoutFooter();
            SetStatus("Added " + added.Count + (added.Count == 1 ? " file." : " files."), Theme.Accent);
            UpdateSummary();
            LayoutWorkspace();
            UpdateQueueCardWidths();
        }

        /// <summary>
        /// Removes one item and its card; ignored during a run or when the item is no longer
        /// queued. The card is matched by item reference and disposed after it leaves the panel.
        /// </summary>
        private void RemoveItem(ImageItem item)
        {
            if (_isConverting || item == null) return;
            int index = _items.IndexOf(item);
            if (index < 0) return;
            FileCard card = _cards.FirstOrDefault(delegate(FileCard c) { return c.Item == item; });
            if (card != null)
            {
                _queue.Controls.Remove(card);
                _cards.Remove(card);
                card.Dispose();
            }
            _items.RemoveAt(index);
            _showOverall = false;
            _overallBar.Value = 0;
            _progressLabel.Text = string.Empty;
            LayoutFooter();
            SetStatus("File removed.", Theme.TextMuted);
            UpdateSummary();
            LayoutWorkspace();
        }

        /// <summary>
        /// Empties both lists and disposes every card. The open-folder link is disabled even though
        /// _lastOutputFolder keeps its value, and AddFiles enables it again if that folder still
        /// exists.
        /// </summary>
        private void ClearQueue()
        {
            if (_isConverting) return;
            foreach (FileCard card in _cards.ToList())
            {
                _queue.Controls.Remove(card);
                card.Dispose();
            }
            _cards.Clear();
            _items.Clear();
            _showOverall = false;
            _overallBar.Value = 0;
            _progressLabel.Text = string.Empty;
            SetOpenFolderEnabled(false);
            LayoutFooter();
            SetStatus("Ready. Drop image files to get started.", Theme.TextMuted);
            UpdateSummary();
            LayoutWorkspace();
        }

        /// <summary>
        /// Sets each card to the queue's client width minus 22 design pixels, never below 240, and
        /// assigns only when the width differs.
        /// </summary>
        private void UpdateQueueCardWidths()
        {
            int width = Math.Max(U(240f), _queue.ClientSize.Width - U(22f));
            foreach (FileCard card in _cards)
            {
                if (card.Width != width) card.Width = width;
            }
        }

        /// <summary>
        /// A new format rebuilds the quality list, which resets quality to that format's default,
        /// then refreshes the summary and button text.
        /// </summary>
        private void FormatCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_initializing) return;
            ImageOutputFormat selected = _formatCombo.SelectedItem as ImageOutputFormat;
            if (selected != null)
            {
                _format = selected;
                PopulateQualities();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Ignored while the list is being rebuilt, because PopulateQualities sets _quality itself.
        /// </summary>
        private void QualityCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_initializing || _updatingQualities) return;
            ImageQualityPreset selected = _qualityCombo.SelectedItem as ImageQualityPreset;
            if (selected != null)
            {
                _quality = selected;
                UpdateSummary();
            }
        }

        /// <summary>
        /// Refills the quality combo from the current format and selects the entry at
        /// DefaultQuality. The combo is enabled only when the format offers a choice and no run is
        /// active, and the arrow cursors and redraws follow. BeginUpdate and the flag are undone in
        /// finally, so an exception cannot leave the combo frozen or its handler muted.
        /// </summary>
        private void PopulateQualities()
        {
            _updatingQualities = true;
            _qualityCombo.BeginUpdate();
            try
            {
                _qualityCombo.Items.Clear();
                foreach (ImageQualityPreset item in _format.Qualities)
                {
                    _qualityCombo.Items.Add(item);
                }
                _qualityCombo.SelectedIndex = _format.DefaultQuality;
                _quality = (ImageQualityPreset)_qualityCombo.SelectedItem;
                _qualityCombo.Enabled = _format.HasQualityChoice && !_isConverting;
                _formatDescription.Text = _format.Description;
                _formatArrow.Cursor = _formatCombo.Enabled ? Cursors.Hand : Cursors.Default;
                _qualityArrow.Cursor = _qualityCombo.Enabled ? Cursors.Hand : Cursors.Default;
                _formatArrow.Invalidate();
                _qualityArrow.Invalidate();
            }
            finally
            {
                _qualityCombo.EndUpdate();
                _updatingQualities = false;
            }
        }

        /// <summary>
        /// Rebuilds the summary line, queue count and convert button from the queue and settings.
        /// While a run is active, the button's text and state are left to SetBusyUi and
        /// CancelConversion; the empty-queue branch only disables the button when idle.
        /// </summary>
        private void UpdateSummary()
        {
            if (_items.Count == 0)
            {
                _summaryLabel.Text = "Add image files to get started.";
                _convertButton.Text = "Add files to convert";
                if (!_isConverting) _convertButton.Enabled = false;
                _queueCount.Text = string.Empty;
                return;
            }

            string formatName = ShortFormatName(_format);
            // Formats that offer a choice show the shortened preset label; other formats show the
            // preset's Summary, or nothing when no preset is set.
            string qualityName = _format.HasQualityChoice ? ShortQualityName(_quality) : (_quality == null ? string.Empty : _quality.Summary);
            int count = _items.Count;
            _summaryLabel.Text = count + (count == 1 ? " file" : " files") + "  ·  " + formatName + "  ·  " + qualityName;
            _queueCount.Text = count + (count == 1 ? " file" : " files");
            if (!_isConverting)
            {
                _convertButton.Text = "Convert to " + formatName;
                _convertButton.Enabled = count > 0;
            }
        }

        /// <summary>
        /// Cuts the name at the first double space followed by an opening parenthesis, so "Name
        /// (detail)" becomes "Name". A match at index 0 is not cut, so such a name is kept whole.
        /// </summary>
        private static string ShortFormatName(ImageOutputFormat format)
        {
            string value = format.DisplayName;
            int cut = value.IndexOf("  (", StringComparison.Ordinal);
            if (cut > 0) value = value.Substring(0, cut);
            return value.Trim();
        }

        /// <summary>
        /// Keeps the text before the first em dash, trimmed, so "High — smaller files" becomes
        /// "High"; null gives an empty string.
        /// </summary>
        private static string ShortQualityName(ImageQualityPreset quality)
        {
            if (quality == null) return string.Empty;
            string value = quality.Label;
            int cut = value.IndexOf('—');
            if (cut > 0) value = value.Substring(0, cut);
            return value.Trim();
        }

        /// <summary>
        /// Single place for the footer status, setting both the text and the dot colour; ignored
        /// once the form is disposed.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            if (IsDisposed) return;
            _statusLabel.Text = text;
            _statusDot.DotColor = color;
        }

        /// <summary>
        /// Sets every link state colour and ForeColor to the same value, so the link shows one
        /// colour whether enabled, hovered or visited.
        /// </summary>
        private void SetOpenFolderEnabled(bool enabled)
        {
            if (_openFolderLink == null) return;
            Color color = enabled ? Theme.Accent : Theme.TextMuted;
            _openFolderLink.Enabled = enabled;
            _openFolderLink.LinkColor = color;
            _openFolderLink.ActiveLinkColor = color;
            _openFolderLink.VisitedLinkColor = color;
            _openFolderLink.ForeColor = color;
        }

        /// <summary>
        /// Switches between idle and running. Busy disables format, folder, clear and drop-zone
        /// interaction and marks each card busy. Idle restores these, keeps quality disabled for
        /// formats without a choice, and lets UpdateSummary restore the button text.
        /// </summary>
        private void SetBusyUi(bool busy)
        {
            // The flag is set first, so UpdateSummary at the end of the idle path sees the idle
            // state and rewrites the button.
            _isConverting = busy;
            _formatCombo.Enabled = !busy;
            _qualityCombo.Enabled = !busy && _format.HasQualityChoice;
            _browseFolder.Enabled = !busy;
            _resetFolder.Enabled = !busy && !String.IsNullOrWhiteSpace(_customOutputFolder);
            _clearLink.Enabled = !busy;
            _dropZone.SetInteractionEnabled(!busy);
            foreach (FileCard card in _cards)
            {
                card.Busy = busy;
            }
            _formatArrow.Cursor = !busy ? Cursors.Hand : Cursors.Default;
            _qualityArrow.Cursor = !busy && _format.HasQualityChoice ? Cursors.Hand : Cursors.Default;
            _formatArrow.Invalidate();
            _qualityArrow.Invalidate();
            // Danger restyles the button, and it stays enabled in both states so that the same
            // click handler can cancel.
            _convertButton.Danger = busy;
            _convertButton.Enabled = true;
            if (busy)
            {
                _convertButton.Text = "Cancel conversion";
            }
            else
            {
                UpdateSummary();
            }
        }

        /// <summary>
        /// Starts a conversion, or cancels the current one if clicked during a run. It clears each
        /// item's previous results, shows the bar at 0%, enters the busy state and awaits the
        /// engine. A summary goes to FinishConversion, cancellation sets a warning status, and any
        /// other exception shows a message box. The finally block resets the run state and, unless
        /// the form is closing or disposed, leaves the busy state.
        /// </summary>
        private async void ConvertButton_Click(object sender, EventArgs e)
        {
            if (_isConverting)
            {
                CancelConversion();
                return;
            }
            if (_items.Count == 0) return;

            // Items keep their order and Index but lose any output, error, size and frame data
            // from an earlier run, and each card's tooltip goes back to the plain input path.
            foreach (ImageItem item in _items)
            {
                item.State = ImageItemState.Ready;
                item.Progress = 0;
                item.OutputPath = null;
                item.Error = null;
                item.Width = 0;
                item.Height = 0;
                item.FrameCount = 1;
                item.FormatText = null;
            }
            foreach (FileCard card in _cards)
            {
                card.Invalidate();
                _toolTip.SetToolTip(card, card.Item.InputPath);
            }
            _showOverall = true;
            _overallBar.Value = 0;
            _overallBar.BarColor = Theme.Accent;
            _progressLabel.Text = "0%";
            LayoutFooter();
            SetStatus("Starting the image engine…", Theme.Accent);
            SetBusyUi(true);
            // A new token source for each run; both CancelConversion and FormClosing cancel
            // through it.
            _cts = new CancellationTokenSource();
            // The Progress object is created on the UI thread here, so ApplyUpdate runs on that
            // thread for each report the engine makes.
            Progress<ImageConversionUpdate> progress = new Progress<ImageConversionUpdate>(ApplyUpdate);
            // The item list is copied, but the ImageItem objects are the same ones ApplyUpdate
            // later writes into. A null quality falls back to the format's default preset, and
            // OutputFolder stays null when no custom folder is chosen.
            ImageConversionRequest request = new ImageConversionRequest
            {
                Items = _items.ToList(),
                Format = _format,
                Quality = _quality ?? _format.DefaultPreset,
                OutputFolder = _customOutputFolder
            };

            try
            {
                _activeTask = _engine.ConvertAsync(request, progress, _cts.Token);
                ImageConversionSummary summary = await _activeTask;
                // If the form started closing during the await, the summary is dropped instead of
                // being written to the controls.
                if (!_closing)
                {
                    FinishConversion(summary);
                    UpdateSummary();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation only sets the status line; cards keep whatever state ApplyUpdate
                // last gave them.
                if (!_closing) SetStatus("Conversion canceled.", Theme.Warning);
            }
            catch (Exception exception)
            {
                if (!_closing)
                {
                    SetStatus("Conversion could not start.", Theme.Danger);
                    MessageBox.Show(this, "The conversion could not start.\n\n" + exception.Message, "IFC NXT - Image File Converter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // The flag and token source are reset even when the form is closing, because
                // SetBusyUi below is skipped in that case.
                _isConverting = false;
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }
                _activeTask = null;
                if (!_closing && !IsDisposed)
                {
                    // After an unexpected exception the form must not stay
                    // marked busy forever.
                    SetBusyUi(false);
                    UpdateSummary();
                    LayoutFooter();
                }
            }
        }

        /// <summary>
        /// Signals the token and then disables and relabels the button; the click handler's finally
        /// block restores it when the awaited task ends.
        /// </summary>
        private void CancelConversion()
        {
            if (!_isConverting || _cts == null) return;
            _cts.Cancel();
            _convertButton.Enabled = false;
            _convertButton.Text = "Canceling…";
            SetStatus("Canceling the conversion…", Theme.Warning);
        }

        /// <summary>
        /// Applies one progress report. A report with an Index of zero or more updates that item,
        /// repaints its card, sets the card tooltip for failed or finished items and writes a
        /// status line. A negative Index only carries StatusText. Either kind may also carry the
        /// overall percent.
        /// </summary>
        private void ApplyUpdate(ImageConversionUpdate update)
        {
            // Reports that are still queued once the form is closing or disposed are dropped.
            if (update == null || IsDisposed || Disposing) return;
            if (_closing) return;
            if (update.Index >= 0)
            {
                // Matched by Index rather than list position, so the lookup finds the right item
                // wherever it sits in the queue.
                ImageItem item = _items.FirstOrDefault(delegate(ImageItem i) { return i.Index == update.Index; });
                FileCard card = _cards.FirstOrDefault(delegate(FileCard c) { return c.Item != null && c.Item.Index == update.Index; });
                if (item != null)
                {
                    if (update.State.HasValue) item.State = update.State.Value;
                    // Fields are only overwritten by non-null report values, so a later report
                    // cannot erase an output path or error set earlier.
                    if (update.OutputPath != null) item.OutputPath = update.OutputPath;
                    if (update.Error != null) item.Error = update.Error;
                    if (update.Width.HasValue) item.Width = update.Width.Value;
                    if (update.Height.HasValue) item.Height = update.Height.Value;
                    if (update.FrameCount.HasValue) item.FrameCount = update.FrameCount.Value;
                    if (update.FormatText != null) item.FormatText = update.FormatText;
                    // A finished item is set to 100% progress whether or not the report said so.
                    if (item.State == ImageItemState.Done) item.Progress = 100;
                    if (card != null)
                    {
                        card.Invalidate();
                        if (item.State == ImageItemState.Failed)
                        {
                            _toolTip.SetToolTip(card, item.InputPath + "\r\n\r\n" + (item.Error ?? "Conversion failed."));
                        }
                        else if (item.State == ImageItemState.Done)
                        {
                            _toolTip.SetToolTip(card, item.InputPath + "\r\n\r\nOutput: " + item.OutputPath);
                        }
                    }
                }

                // The 1-based position shown is the item's place in the queue, or Index + 1 if the
                // item is not in the list; with three items queued, the second reads as 2 of 3.
                int displayNumber = item == null ? update.Index + 1 : _items.IndexOf(item) + 1;
                int displayCount = Math.Max(1, _items.Count);
                if (update.State.HasValue)
                {
                    switch (update.State.Value)
                    {
                        case ImageItemState.Analyzing:
                            SetStatus("Reading " + Truncate(item == null ? null : item.FileName, 62) + "…", Theme.Accent);
                            break;
                        case ImageItemState.Converting:
                            SetStatus("Converting " + displayNumber + " of " + displayCount + "  ·  " + Truncate(item == null ? null : item.FileName, 52), Theme.Accent);
                            break;
                        case ImageItemState.Done:
                            // When the report supplies Completed, that count is shown instead of
                            // the item's position.
                            SetStatus("Converted " + (update.Completed ?? displayNumber) + " of " + displayCount + "…", Theme.Success);
                            break;
                        case ImageItemState.Failed:
                            SetStatus("Could not convert " + Truncate(item == null ? null : item.FileName, 54) + " — click it for details.", Theme.Danger);
                            break;
                        case ImageItemState.Canceled:
                            SetStatus("Conversion canceled.", Theme.Warning);
                            break;
                    }
                }
            }
            else if (!String.IsNullOrWhiteSpace(update.StatusText))
            {
                SetStatus(update.StatusText, Theme.Accent);
            }

            if (update.OverallPercent.HasValue)
            {
                // Clamped to the bar's range: a report of 130 shows 100%, and -5 shows 0%.
                int value = Math.Max(0, Math.Min(100, update.OverallPercent.Value));
                _overallBar.Value = value;
                _progressLabel.Text = value + "%";
            }
        }

        /// <summary>
        /// Shows the end result of a run: the final percent and bar colour, the folder the
        /// open-folder link targets, and a closing status line.
        /// </summary>
        private void FinishConversion(ImageConversionSummary summary)
        {
            _showOverall = true;
            // When canceled, only succeeded and failed items count as attempted; otherwise
            // canceled items count too. With 10 files canceled after 3 successes and 1 failure,
            // that is 4 of 10, shown as 40%.
            int attempted = summary.WasCanceled ? summary.Succeeded + summary.Failed : summary.Succeeded + summary.Failed + summary.Canceled;
            int percent = summary.Total > 0 ? (int)Math.Round(attempted * 100.0 / summary.Total) : 0;
            // A run with no failures and no cancellation shows 100% even if the counts don't add
            // up to the total.
            if (!summary.WasCanceled && summary.Failed == 0) percent = 100;
            _overallBar.Value = Math.Max(0, Math.Min(100, percent));
            _progressLabel.Text = _overallBar.Value + "%";
            // Any failure or cancellation gives the bar the warning colour; only a clean run gets
            // the success colour.
            _overallBar.BarColor = summary.Failed > 0 || summary.WasCanceled ? Theme.Warning : Theme.Success;
            LayoutFooter();

            // The link's folder comes from the summary first, then the custom output folder, then
            // the first queued file's folder; if none applies, the previous value is kept.
            if (!String.IsNullOrEmpty(summary.LastOutputFolder))
            {
                _lastOutputFolder = summary.LastOutputFolder;
            }
            else if (!String.IsNullOrEmpty(_customOutputFolder))
            {
                _lastOutputFolder = _customOutputFolder;
            }
            else if (_items.Count > 0)
            {
                _lastOutputFolder = Path.GetDirectoryName(_items[0].InputPath);
            }
            SetOpenFolderEnabled(!String.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder));

            // Status by outcome: canceled, all failed, partly failed, or all converted. Five files
            // with two failures read "Finished with 2 errors — 3 of 5 converted."
            if (summary.WasCanceled)
            {
                SetStatus("Canceled — " + summary.Succeeded + " of " + summary.Total + " files converted.", Theme.Warning);
            }
            else if (summary.Failed > 0)
            {
                if (summary.Succeeded == 0)
                    SetStatus("Conversion failed — click a failed file for details.", Theme.Danger);
                else
                    SetStatus("Finished with " + summary.Failed + (summary.Failed == 1 ? " error" : " errors") + " — " + summary.Succeeded + " of " + summary.Total + " converted.", Theme.Warning);
            }
            else
            {
                SetStatus("Done — " + summary.Succeeded + (summary.Succeeded == 1 ? " file" : " files") + " converted.", Theme.Success);
            }
        }

        /// <summary>
        /// Shortens text to max characters by keeping max - 1 and adding an ellipsis; a null or
        /// empty name prints as "file". With max 52, a 60-character name becomes its first 51
        /// characters plus the ellipsis.
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (String.IsNullOrEmpty(text)) return "file";
            if (text.Length > max) return text.Substring(0, Math.Max(1, max - 1)) + "…";
            return text;
        }

        /// <summary>
        /// Ignored during a run. The dialog opens at the current custom folder if it still exists.
        /// On OK, the folder is stored, the label updated and the settings card laid out again to
        /// refresh the reset link.
        /// </summary>
        private void BrowseOutputFolder()
        {
            if (_isConverting) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose where converted files are saved";
                dialog.ShowNewFolderButton = true;
                if (!String.IsNullOrWhiteSpace(_customOutputFolder) && Directory.Exists(_customOutputFolder))
                    dialog.SelectedPath = _customOutputFolder;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _customOutputFolder = dialog.SelectedPath;
                    UpdateOutputFolderLabel();
                    LayoutSettings();
                }
            }
        }

        private void ResetOutputFolder()
        {
            if (_isConverting) return;
            _customOutputFolder = null;
            UpdateOutputFolderLabel();
            LayoutSettings();
        }

        /// <summary>
        /// Shows either the chosen folder, with the full path as the tooltip on both box and label,
        /// or muted default text meaning files are saved next to their sources.
        /// </summary>
        private void UpdateOutputFolderLabel()
        {
            if (String.IsNullOrWhiteSpace(_customOutputFolder))
            {
                _outputPathLabel.Text = "Same folder as each original file";
                _outputPathLabel.ForeColor = Theme.TextMuted;
                _toolTip.SetToolTip(_pathBox, "Converted files are saved next to their source files.");
                _toolTip.SetToolTip(_outputPathLabel, "Converted files are saved next to their source files.");
                _resetFolder.Enabled = false;
            }
            else
            {
                _outputPathLabel.Text = _customOutputFolder;
                _outputPathLabel.ForeColor = Theme.TextPrimary;
                _toolTip.SetToolTip(_pathBox, _customOutputFolder);
                _toolTip.SetToolTip(_outputPathLabel, _customOutputFolder);
                _resetFolder.Enabled = !_isConverting;
            }
        }

        /// <summary>
        /// Only a finished item whose output still exists on disk can be opened; a failure to
        /// launch is reported in the status line.
        /// </summary>
        private void ViewOutput(ImageItem item)
        {
            if (item == null || item.State != ImageItemState.Done || String.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
            {
                SetStatus("The converted image is not available.", Theme.Danger);
                return;
            }

            try
            {
                // UseShellExecute hands the file to the shell, which opens it with the program
                // registered for its type.
                Process.Start(new ProcessStartInfo { FileName = item.OutputPath, UseShellExecute = true });
            }
            catch (Exception exception)
            {
                SetStatus("Could not open the image: " + exception.Message, Theme.Danger);
            }
        }

        private void ShowAbout()
        {
            using (AboutDialog dialog = new AboutDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens Explorer at the most specific folder known: the last output folder, then the
        /// custom folder, then the first queued file's folder. The path is quoted so that spaces
        /// stay within one argument.
        /// </summary>
        private void OpenOutputFolder()
        {
            string path = _lastOutputFolder;
            if (String.IsNullOrEmpty(path) && !String.IsNullOrWhiteSpace(_customOutputFolder))
                path = _customOutputFolder;
            if (String.IsNullOrEmpty(path) && _items.Count > 0)
                path = Path.GetDirectoryName(_items[0].InputPath);
            if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                SetStatus("The output folder is not available yet.", Theme.TextMuted);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + path + "\"", UseShellExecute = true });
            }
            catch (Exception exception)
            {
                SetStatus("Could not open the folder: " + exception.Message, Theme.Danger);
            }
        }

        /// <summary>
        /// Opens Explorer with the output file selected through /select. If the file is missing or
        /// the launch throws, it falls back to opening the folder.
        /// </summary>
        private void OpenOutputFile(ImageItem item)
        {
            if (item == null || String.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
            {
                OpenOutputFolder();
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + item.OutputPath + "\"", UseShellExecute = true });
            }
            catch
            {
                OpenOutputFolder();
            }
        }

        /// <summary>
        /// Shows the item's stored error in a warning box, or a generic message if none was
        /// recorded.
        /// </summary>
        private void ShowItemError(ImageItem item)
        {
            if (item == null) return;
            string text = "Could not convert:\n" + item.InputPath + "\n\n" + (String.IsNullOrWhiteSpace(item.Error) ? "Unknown error." : item.Error);
            MessageBox.Show(this, text, "Conversion failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Attaches the drop handlers to every control in the tree, children first, so that a drop
        /// on any nested control reaches AddFiles.
        /// </summary>
        private void WireDropTree(Control root)
        {
            foreach (Control child in root.Controls)
            {
                WireDropTree(child);
            }
            AttachDrop(root);
        }

        /// <summary>
        /// Enables dropping and subscribes the three shared handlers, which ignore which control
        /// raised the event.
        /// </summary>
        private void AttachDrop(Control control)
        {
            control.AllowDrop = true;
            control.DragEnter += new DragEventHandler(DragEnterHandler);
            control.DragLeave += new EventHandler(DragLeaveHandler);
            control.DragDrop += new DragEventHandler(DragDropHandler);
        }

        /// <summary>
        /// Accepts only file drops and only when idle, showing the copy effect and highlighting the
        /// drop zone.
        /// </summary>
        private void DragEnterHandler(object sender, DragEventArgs e)
        {
            if (_isConverting)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
                _dropZone.SetDropHighlight(true);
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void DragLeaveHandler(object sender, EventArgs e)
        {
            _dropZone.SetDropHighlight(false);
        }

        /// <summary>
        /// The highlight is cleared before any check, so a rejected drop does not leave it on.
        /// </summary>
        private void DragDropHandler(object sender, DragEventArgs e)
        {
            _dropZone.SetDropHighlight(false);
            if (_isConverting || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null) AddFiles(files);
        }

        /// <summary>
        /// Closing while idle just sets _closing. During a run the user is asked: No keeps the form
        /// open, while Yes cancels the conversion and waits up to 2.5 seconds for the task. Errors
        /// from cancelling or waiting are ignored so that closing goes ahead.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_isConverting)
            {
                _closing = true;
                return;
            }
            if (MessageBox.Show(this, "A conversion is still running. Cancel it and close IFC NXT?", "IFC NXT - Image File Converter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _closing = true;
            try { if (_cts != null) _cts.Cancel(); } catch { }
            try { if (_activeTask != null) _activeTask.Wait(2500); } catch { }
        }

        /// <summary>
        /// Full path of a stored input, or the input itself (empty if null) when it cannot be
        /// resolved.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try { return Path.GetFullPath(path); } catch { return path ?? string.Empty; }
        }

        /// <summary>
        /// Ctrl+O adds files, Ctrl+Enter starts a conversion when idle with a non-empty queue, and
        /// Esc cancels a running one. Ctrl+Enter is consumed even when it does nothing, while Esc
        /// passes through to the base when idle.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.O))
            {
                BrowseFiles();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Enter))
            {
                if (!_isConverting && _items.Count > 0) ConvertButton_Click(this, EventArgs.Empty);
                return true;
            }
            if (keyData == Keys.Escape && _isConverting)
            {
                CancelConversion();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Disposes the tooltip and any remaining token source before the base form disposes its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
                if (_cts != null) _cts.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
