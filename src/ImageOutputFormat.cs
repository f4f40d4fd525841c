using System;
using System.Collections.Generic;

namespace IfcImage
{
    // A single encode preset. Arguments are ImageMagick CLI options added before the output file.
    sealed class ImageQualityPreset
    {
        public ImageQualityPreset(string label, string summary, string arguments)
        {
            Label = label;
            Summary = summary;
            Arguments = arguments;
        }

        public string Label { get; }
        public string Summary { get; }
        public string Arguments { get; }
        public override string ToString() { return Label; }
    }

    // A target format the user can convert to. Coder is the ImageMagick coder prefix (e.g. "tiff"),
    // while Extension is what gets written on disk.
    sealed class ImageOutputFormat
    {
        /// <summary>
        /// BuildArguments compares Id against "gif", "webp" and "mng" to decide on coalescing, so
        /// these ids carry behavior.
        /// </summary>
        public ImageOutputFormat(string id, string displayName, string extension, string coder, string description, IList<ImageQualityPreset> qualities, int defaultQuality, bool multiFrame, string extraArguments)
        {
            Id = id;
            DisplayName = displayName;
            Extension = extension;
            Coder = coder;
            Description = description;
            Qualities = qualities;
            // Clamped into the list's range: 5 with three presets gives 2, and -1 gives 0.
            DefaultQuality = Math.Max(0, Math.Min(defaultQuality, qualities.Count - 1));
            MultiFrame = multiFrame;
            ExtraArguments = extraArguments;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Extension { get; }
        public string Coder { get; }
        public string Description { get; }
        public IList<ImageQualityPreset> Qualities { get; }
        public int DefaultQuality { get; }
        public bool MultiFrame { get; }
        public string ExtraArguments { get; }
        /// <summary>
        /// A single preset means there is nothing to choose.
        /// </summary>
        public bool HasQualityChoice { get { return Qualities.Count > 1; } }
        public ImageQualityPreset DefaultPreset { get { return Qualities[DefaultQuality]; } }

        // Combines the preset's arguments with the format's extra arguments.
        public string BuildQualityArguments(ImageQualityPreset quality)
        {
            var parts = new List<string>();
            // Preset arguments come first, then the format's extras, joined by one space. If both
            // are blank the result is empty and BuildArguments adds no options.
            if (quality != null && !string.IsNullOrWhiteSpace(quality.Arguments)) parts.Add(quality.Arguments.Trim());
            if (!string.IsNullOrWhiteSpace(ExtraArguments)) parts.Add(ExtraArguments.Trim());
            return string.Join(" ", parts);
        }

        public override string ToString() { return DisplayName; }
    }
}
