using System;
using System.IO;

namespace IfcImage
{
    /// <summary>
    /// Ready comes first, so a newly queued ImageItem starts out Ready.
    /// </summary>
    enum ImageItemState
    {
        Ready,
        Analyzing,
        Converting,
        Done,
        Failed,
        Canceled
    }

    // A single queued image. Status fields are set by the conversion worker; FileName / StatusText / SubText
    // only read so the list can render them directly.
    sealed class ImageItem
    {
        /// <summary>
        /// The file size is read once here; a missing or unreadable file gives 0.
        /// </summary>
        public ImageItem(int index, string path)
        {
            Index = index;
            InputPath = path;
            FileSize = SafeFileSize(path);
        }

        public int Index { get; }
        public string InputPath { get; }
        public string FileName { get { return Path.GetFileName(InputPath); } }
        public long FileSize { get; }

        // Conversion state
        public ImageItemState State { get; set; }
        public int Progress { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }

        // Image metadata
        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameCount { get; set; } = 1;
        public string FormatText { get; set; }

        public string DimensionsText
        {
            get
            {
                if (Width <= 0 || Height <= 0) return string.Empty;
                // This gives, for example, "1920 × 1080  ·  12 frames". The frame part appears
                // only above 1, and the result is empty while either dimension is unknown.
                string dims = Width + " × " + Height;
                if (FrameCount > 1) dims += "  ·  " + FrameCount + " frames";
                return dims;
            }
        }

        // Secondary text shown under the file name inside the queue row.
        public string SubText
        {
            get
            {
                if (State == ImageItemState.Failed)
                {
                    return string.IsNullOrWhiteSpace(Error) ? "Conversion failed" : Error;
                }
                if (State == ImageItemState.Done && !string.IsNullOrEmpty(OutputPath))
                {
                    // The output size is read from disk on every call. A result of 0, from a
                    // missing or unreadable file, hides the size part.
                    long outSize = SafeFileSize(OutputPath);
                    string sizeText = outSize > 0 ? " · " + Theme.FormatBytes(outSize) : string.Empty;
                    return "→ " + Path.GetFileName(OutputPath) + sizeText;
                }
                if (State == ImageItemState.Converting && !string.IsNullOrEmpty(OutputPath))
                {
                    return "→ " + Path.GetFileName(OutputPath);
                }
                if (State == ImageItemState.Analyzing) return "Reading image information…";
                if (State == ImageItemState.Canceled) return "Conversion canceled";

                // Queued: show input size, input format and, once known, the dimensions.
                var parts = new System.Collections.Generic.List<string> { Theme.FormatBytes(FileSize) };
                // Both the input extension and the probed FormatText can appear, so the same
                // format may show twice in different spellings.
                string ext = Path.GetExtension(FileName);
                if (!string.IsNullOrEmpty(ext)) parts.Add(ext.TrimStart('.').ToUpperInvariant());
                if (!string.IsNullOrEmpty(FormatText)) parts.Add(FormatText);
                string dims = DimensionsText;
                if (!string.IsNullOrEmpty(dims)) parts.Add(dims);
                return string.Join(" · ", parts);
            }
        }

        // Short label for the status badge on the right of each row.
        public string StatusText
        {
            get
            {
                switch (State)
                {
                    case ImageItemState.Analyzing: return "Checking…";
                    case ImageItemState.Converting: return "Converting";
                    case ImageItemState.Done: return "Done";
                    case ImageItemState.Failed: return "Failed";
                    case ImageItemState.Canceled: return "Canceled";
                    // Covers the initial queued state and any state not listed above.
                    default: return "Ready";
                }
            }
        }

        static long SafeFileSize(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
        }
    }
}
