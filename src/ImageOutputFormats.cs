/*
 * Holds a fixed catalog of image output formats and a lookup that resolves a format from a
 * user-supplied id. Each format pairs an id, a display name, a file extension, a coder name and a
 * description with a quality preset array, a default quality value, a multi-frame flag and extra
 * option text. Formats of the same kind share one preset array, and each preset carries
 * command-line option text. ImageConversionSummary is a mutable bag of counts and messages
 * describing one conversion batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IfcImage
{
    internal static class ImageOutputFormats
    {
        /// <summary>
        /// Short factory that keeps the preset tables compact. The arguments are the menu label, a
        /// short summary, and the option text tied to that preset, in that order.
        /// </summary>
        private static ImageQualityPreset Q(string label, string summary, string arguments)
        {
            return new ImageQualityPreset(label, summary, arguments);
        }

        /// <summary>
        /// Forwards all nine values unchanged to the ImageOutputFormat constructor. extraArguments
        /// defaults to an empty string, so most table rows could omit it, although every row in All
        /// passes it explicitly.
        /// </summary>
        private static ImageOutputFormat F(string id, string displayName, string extension, string coder, string description,
            ImageQualityPreset[] qualities, int defaultQuality, bool multiFrame, string extraArguments = "")
        {
            return new ImageOutputFormat(id, displayName, extension, coder, description, qualities, defaultQuality, multiFrame, extraArguments);
        }

        /// <summary>
        /// Shared by jpeg, webp, avif, jxl, jp2, j2k and jng. Every one of these formats passes 1
        /// as its default quality. The label, the summary and the -quality value within each entry
        /// all repeat the same number.
        /// </summary>
        private static readonly ImageQualityPreset[] Lossy = new[]
        {
            Q("Best  —  95", "95", "-quality 95"),
            Q("High  —  90", "90", "-quality 90"),
            Q("Balanced  —  80", "80", "-quality 80"),
            Q("Small  —  70", "70", "-quality 70")
        };

        /// <summary>
        /// Used only by png, which passes 1 as its default quality. The three presets differ only
        /// in the compression level written into the define, which is 1, 6 or 9.
        /// </summary>
        private static readonly ImageQualityPreset[] Png = new[]
        {
            Q("Fast  —  compression 1", "Fast", "-define png:compression-level=1"),
            Q("Balanced  —  compression 6", "Balanced", "-define png:compression-level=6"),
            Q("Smallest  —  compression 9", "Smallest", "-define png:compression-level=9")
        };

        /// <summary>
        /// Shared by tiff and ptif. The array offers LZW, ZIP, JPEG at quality 90, and no
        /// compression. Only the JPEG preset adds a -quality option alongside -compress.
        /// </summary>
        private static readonly ImageQualityPreset[] Tiff = new[]
        {
            Q("LZW  —  lossless", "LZW", "-compress lzw"),
            Q("ZIP  —  lossless", "ZIP", "-compress zip"),
            Q("JPEG  —  90", "JPEG 90", "-compress jpeg -quality 90"),
            Q("None  —  uncompressed", "None", "-compress none")
        };

        /// <summary>
        /// Used by pdf. It offers either JPEG compression at quality 90 or lossless ZIP.
        /// </summary>
        private static readonly ImageQualityPreset[] Pdf = new[]
        {
            Q("High  —  JPEG 90", "JPEG 90", "-compress jpeg -quality 90"),
            Q("Lossless  —  ZIP", "Lossless", "-compress zip")
        };

        /// <summary>
        /// Single preset for gif, so that format offers only one choice in the presets.
        /// </summary>
        private static readonly ImageQualityPreset[] Gif = new[]
        {
            Q("Optimized  —  256 colors", "Optimized", "-layers Optimize")
        };

        /// <summary>
        /// Shared by ico and cur. The one preset lists six sizes, from 256 down to 16, in a single
        /// define value.
        /// </summary>
        private static readonly ImageQualityPreset[] Icon = new[]
        {
            Q("Auto-size  —  16 to 256 px", "Auto-size", "-define icon:auto-resize=256,128,64,48,32,16")
        };

        /// <summary>
        /// Single preset for rgf, whose option text resizes the image to 250x250.
        /// </summary>
        private static readonly ImageQualityPreset[] Rgf = new[]
        {
            Q("Resize  —  250 x 250", "250 x 250", "-resize 250x250")
        };

        /// <summary>
        /// Fallback preset for formats with no tunable options. Its option text is empty, and every
        /// format that uses it passes 0 as its default quality.
        /// </summary>
        private static readonly ImageQualityPreset[] Default = new[]
        {
            Q("Default  —  fixed", "Default", string.Empty)
        };

        /// <summary>
        /// Master list searched by ById. Because lookup takes the first id match, each id must stay
        /// unique. Extensions are not unique, since tiff and ptif both use ".tif", so an extension
        /// alone cannot identify a row. Only jpeg and pdf pass extraArguments, and both flatten
        /// onto a white background and turn off alpha. The multi-frame flag is true only for webp,
        /// gif, tiff, ptif, psd, psb, pdf, eps, mng, dcx, ps and aseprite.
        /// </summary>
        public static readonly IList<ImageOutputFormat> All = new List<ImageOutputFormat>
        {
            F("jpeg", "JPEG  (.jpg)", ".jpg", "JPEG", "Lossy photo format, universally supported", Lossy, 1, false, "-background white -alpha remove -alpha off"),
            F("png", "PNG  (.png)", ".png", "PNG", "Lossless image with transparency support", Png, 1, false, ""),
            F("webp", "WebP  (.webp)", ".webp", "WEBP", "Modern web image, lossy or lossless", Lossy, 1, true, ""),
            F("avif", "AVIF  (.avif)", ".avif", "AVIF", "Next-generation AV1 image format", Lossy, 1, false, ""),
            F("jxl", "JPEG XL  (.jxl)", ".jxl", "JXL", "Next-generation JPEG XL image", Lossy, 1, false, ""),
            F("gif", "GIF  (.gif)", ".gif", "GIF", "Animated or legacy web graphic", Gif, 0, true, ""),
            F("bmp", "BMP  (.bmp)", ".bmp", "BMP", "Uncompressed Windows bitmap", Default, 0, false, ""),
            F("tiff", "TIFF  (.tif)", ".tif", "TIFF", "Professional TIFF, lossless or JPEG", Tiff, 0, true, ""),
            F("ptif", "Pyramid TIFF  (.tif)", ".tif", "PTIF", "Pyramid-encoded TIFF", Tiff, 0, true, ""),
            F("tga", "TGA  (.tga)", ".tga", "TGA", "Truevision Targa for games and 3D", Default, 0, false, ""),
            F("ico", "ICO  (.ico)", ".ico", "ICO", "Windows icon with multiple sizes", Icon, 0, false, ""),
            F("cur", "CUR  (.cur)", ".cur", "CUR", "Windows cursor with multiple sizes", Icon, 0, false, ""),
            F("psd", "PSD  (.psd)", ".psd", "PSD", "Adobe Photoshop document", Default, 0, true, ""),
            F("psb", "PSB  (.psb)", ".psb", "PSB", "Adobe large Photoshop document", Default, 0, true, ""),
            F("pdf", "PDF  (.pdf)", ".pdf", "PDF", "Portable document with raster pages", Pdf, 0, true, "-background white -alpha remove -alpha off"),
            F("eps", "EPS  (.eps)", ".eps", "EPS", "Encapsulated PostScript document", Default, 0, true, ""),
            F("ai", "AI  (.ai)", ".ai", "AI", "Adobe Illustrator-compatible file", Default, 0, false, ""),
            F("svg", "SVG  (.svg)", ".svg", "SVG", "Scalable Vector Graphics document", Default, 0, false, ""),
            F("svgz", "SVGZ  (.svgz)", ".svgz", "SVGZ", "Compressed Scalable Vector Graphics", Default, 0, false, ""),
            F("jp2", "JPEG 2000  (.jp2)", ".jp2", "JP2", "JPEG 2000 image file", Lossy, 1, false, ""),
            F("j2k", "JPEG 2000 J2K  (.j2k)", ".j2k", "J2K", "JPEG 2000 codestream", Lossy, 1, false, ""),
            F("jng", "JNG  (.jng)", ".jng", "JNG", "JPEG Network Graphics", Lossy, 1, false, ""),
            F("mng", "MNG  (.mng)", ".mng", "MNG", "Multiple-image PNG animation", Default, 0, true, ""),
            F("pnm", "PNM  (.pnm)", ".pnm", "PNM", "Portable anymap", Default, 0, false, ""),
            F("ppm", "PPM  (.ppm)", ".ppm", "PPM", "Portable pixmap, color", Default, 0, false, ""),
            F("pgm", "PGM  (.pgm)", ".pgm", "PGM", "Portable graymap", Default, 0, false, ""),
            F("pbm", "PBM  (.pbm)", ".pbm", "PBM", "Portable bitmap, monochrome", Default, 0, false, ""),
            F("pam", "PAM  (.pam)", ".pam", "PAM", "Portable arbitrary map", Default, 0, false, ""),
            F("pfm", "PFM  (.pfm)", ".pfm", "PFM", "Portable float map", Default, 0, false, ""),
            F("phm", "PHM  (.phm)", ".phm", "PHM", "Portable half-float map", Default, 0, false, ""),
            F("hdr", "HDR  (.hdr)", ".hdr", "HDR", "Radiance RGBE high dynamic range", Default, 0, false, ""),
            F("exr", "OpenEXR  (.exr)", ".exr", "EXR", "High dynamic range OpenEXR", Default, 0, false, ""),
            F("dds", "DDS  (.dds)", ".dds", "DDS", "DirectDraw Surface texture", Default, 0, false, ""),
            F("qoi", "QOI  (.qoi)", ".qoi", "QOI", "Quite OK Image, fast lossless", Default, 0, false, ""),
            F("pcx", "PCX  (.pcx)", ".pcx", "PCX", "Legacy ZSoft Paintbrush image", Default, 0, false, ""),
            F("dcx", "DCX  (.dcx)", ".dcx", "DCX", "Multi-page PCX document", Default, 0, true, ""),
            F("xbm", "XBM  (.xbm)", ".xbm", "XBM", "X11 bitmap, monochrome", Default, 0, false, ""),
            F("xpm", "XPM  (.xpm)", ".xpm", "XPM", "X11 pixmap, color", Default, 0, false, ""),
            F("sun", "SUN Raster  (.ras)", ".ras", "SUN", "Sun/NeXT raster image", Default, 0, false, ""),
            F("sgi", "SGI  (.sgi)", ".sgi", "SGI", "Silicon Graphics RGB image", Default, 0, false, ""),
            F("viff", "VIFF  (.viff)", ".viff", "VIFF", "Khoros visualization image", Default, 0, false, ""),
            F("xv", "XV  (.xv)", ".xv", "XV", "Khoros XV image", Default, 0, false, ""),
            F("vips", "VIPS  (.vips)", ".vips", "VIPS", "VIPS image", Default, 0, false, ""),
            F("miff", "MIFF  (.miff)", ".miff", "MIFF", "ImageMagick native image", Default, 0, false, ""),
            F("mtv", "MTV  (.mtv)", ".mtv", "MTV", "MTV ray-tracing image", Default, 0, false, ""),
            F("palm", "Palm Pixmap  (.palm)", ".palm", "PALM", "Palm pixmap", Default, 0, false, ""),
            F("pdb", "Palm PDB  (.pdb)", ".pdb", "PDB", "Palm ImageViewer database", Default, 0, false, ""),
            F("wpg", "WPG  (.wpg)", ".wpg", "WPG", "WordPerfect graphics", Default, 0, false, ""),
            F("wbmp", "WBMP  (.wbmp)", ".wbmp", "WBMP", "Wireless bitmap", Default, 0, false, ""),
            F("otb", "OTB  (.otb)", ".otb", "OTB", "On-the-air bitmap", Default, 0, false, ""),
            F("picon", "PICON  (.picon)", ".picon", "PICON", "Personal icon", Default, 0, false, ""),
            F("aai", "AAI  (.aai)", ".aai", "AAI", "Dune AAI image", Default, 0, false, ""),
            F("avs", "AVS  (.avs)", ".avs", "AVS", "AVS X image", Default, 0, false, ""),
            F("cin", "Cineon  (.cin)", ".cin", "CIN", "Cineon film image", Default, 0, false, ""),
            F("dpx", "DPX  (.dpx)", ".dpx", "DPX", "SMPTE DPX film image", Default, 0, false, ""),
            F("fits", "FITS  (.fits)", ".fits", "FITS", "Astronomy FITS image", Default, 0, false, ""),
            F("fl32", "FilmLight  (.fl32)", ".fl32", "FL32", "FilmLight image", Default, 0, false, ""),
            F("farbfeld", "Farbfeld  (.ff)", ".ff", "FF", "Farbfeld lossless image", Default, 0, false, ""),
            F("hrz", "HRZ  (.hrz)", ".hrz", "HRZ", "Slow-scan television image", Default, 0, false, ""),
            F("rgf", "RGF  (.rgf)", ".rgf", "RGF", "LEGO EV3 graphic", Rgf, 0, false, ""),
            F("six", "SIXEL  (.six)", ".six", "SIX", "DEC SIXEL graphics", Default, 0, false, ""),
            F("ps", "PostScript  (.ps)", ".ps", "PS", "PostScript document", Default, 0, true, ""),
            F("art", "ART  (.art)", ".art", "ART", "PFS clip art", Default, 0, false, ""),
            F("cals", "CALS  (.cal)", ".cal", "CALS", "CALS raster document", Default, 0, false, ""),
            F("cip", "CIP  (.cip)", ".cip", "CIP", "Cisco IP phone image", Default, 0, false, ""),
            F("g4", "CCITT G4  (.g4)", ".g4", "G4", "Group 4 fax bitmap", Default, 0, false, ""),
            F("ipl", "IPL  (.ipl)", ".ipl", "IPL", "IPL image sequence", Default, 0, false, ""),
            F("vicar", "VICAR  (.vicar)", ".vicar", "VICAR", "NASA VICAR image", Default, 0, false, ""),
            F("aseprite", "Aseprite  (.aseprite)", ".aseprite", "ASEPRITE", "Aseprite sprite file", Default, 0, true, ""),
            F("pcd", "Photo CD  (.pcd)", ".pcd", "PCD", "Kodak Photo CD image", Default, 0, false, "")
        };

        /// <summary>
        /// Returns the matching format, or null when no match exists. For example, "JPG" matches
        /// the alias key "jpg" case-insensitively, becomes "jpeg", and then finds the jpeg row. An
        /// id with no alias and no row, such as "xyz", falls through to FirstOrDefault and yields
        /// null.
        /// </summary>
        public static ImageOutputFormat ById(string id)
        {
            // A null, empty or whitespace-only id returns null before the alias map or the list is
            // touched.
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            string normalized;
            // The alias map is rebuilt on every call and compares keys ignoring case. If an id is
            // not an alias key, it is left unchanged.
            if (new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "jpg", "jpeg" }, { "jpe", "jpeg" }, { "tif", "tiff" }, { "icon", "ico" }, { "pct", "pict" }, { "ff", "farbfeld" }
            }.TryGetValue(id, out normalized))
            {
                // Only the id is replaced. For example, "tif" always resolves to "tiff" and never
                // to "ptif", even though both rows use the .tif extension.
                id = normalized;
            }
            // Ordinal, case-insensitive comparison against each Id in list order. The first hit
            // wins, and null comes back when nothing matches.
            return All.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Plain result holder with public setters and no validation. Nothing here ties Total to the
    /// sum of Succeeded, Failed and Canceled. A new instance starts with zero counts, null strings
    /// and WasCanceled false.
    /// </summary>
    internal sealed class ImageConversionSummary
    {
        public int Total { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int Canceled { get; set; }
        public string LastOutputFolder { get; set; }
        /// <summary>
        /// Stays null until something assigns it.
        /// </summary>
        public string FirstError { get; set; }
        /// <summary>
        /// Stored independently of the Canceled count. Setting one does not change the other.
        /// </summary>
        public bool WasCanceled { get; set; }
    }
}
