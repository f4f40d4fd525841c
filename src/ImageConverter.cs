/*
 * Defines the data passed into and out of an image conversion run. A request bundles the items,
 * output format, quality preset and destination folder. Progress is reported as update objects
 * whose nullable fields are filled only when they change. Engine failures are wrapped in a
 * dedicated exception that keeps the original cause.
 */
using System;
using System.Collections.Generic;

namespace IfcImage
{
    internal sealed class ImageConversionRequest
    {
        public IList<ImageItem> Items { get; set; }
        public ImageOutputFormat Format { get; set; }
        public ImageQualityPreset Quality { get; set; }
        public string OutputFolder { get; set; }
    }

    internal sealed class ImageConversionUpdate
    {
        /// <summary>
        /// -1 marks an update that is not tied to any single item, which is the default produced by
        /// Global.
        /// </summary>
        public int Index { get; set; } = -1;
        public string StatusText { get; set; }
        public ImageItemState? State { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string FormatText { get; set; }
        public int? FrameCount { get; set; }
        public int? OverallPercent { get; set; }
        public int? Completed { get; set; }
        public int? Total { get; set; }

        /// <summary>
        /// Creates a status-only update: Index stays -1 and every nullable field stays null, so
        /// only the text applies.
        /// </summary>
        public static ImageConversionUpdate Global(string text)
        {
            return new ImageConversionUpdate { StatusText = text };
        }
    }

    /// <summary>
    /// An engine failure that carries its cause; Program shows the cause's message to the user.
    /// </summary>
    internal sealed class ImageEngineException : Exception
    {
        public ImageEngineException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
