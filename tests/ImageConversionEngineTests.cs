using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IfcImage.Tests
{
    public class ImageConversionEngineTests
    {
        /// <summary>
        /// Hands each update over on the engine's thread, so a test sees every one in order.
        /// </summary>
        private sealed class Recorder : IProgress<ImageConversionUpdate>
        {
            public readonly List<ImageConversionUpdate> Updates = new List<ImageConversionUpdate>();
            public Action<ImageConversionUpdate> OnReport;

            public void Report(ImageConversionUpdate value)
            {
                lock (Updates) Updates.Add(value);
                if (OnReport != null) OnReport(value);
            }

            public ImageConversionUpdate Last(int index)
            {
                return Updates.Last(u => u.Index == index && u.State.HasValue);
            }
        }

        private static ImageConversionSummary Convert(string formatId, string outputFolder, Recorder recorder, CancellationToken token, params string[] paths)
        {
            ImageOutputFormat format = ImageOutputFormats.ById(formatId);
            ImageConversionRequest request = new ImageConversionRequest
            {
                Items = paths.Select((path, index) => new ImageItem(index, path)).ToList(),
                Format = format,
                Quality = format.DefaultPreset,
                OutputFolder = outputFolder
            };
            return new ImageConversionEngine().ConvertAsync(request, recorder, token).GetAwaiter().GetResult();
        }

        [Fact]
        public void ConvertsImagesAndReportsEachFailure()
        {
            string folder = TestSupport.NewFolder();
            string output = Path.Combine(folder, "out");
            string png = TestSupport.Picture(folder, "photo.png", 40, 30);
            string bmp = TestSupport.Picture(folder, "scan.bmp", 20, 10);
            string fake = Path.Combine(folder, "notes.png");
            File.WriteAllText(fake, "not an image");
            Recorder recorder = new Recorder();

            ImageConversionSummary summary = Convert("jpeg", output, recorder, CancellationToken.None, png, bmp, fake, Path.Combine(folder, "gone.png"));

            Assert.Equal(2, summary.Succeeded);
            Assert.Equal(2, summary.Failed);
            Assert.Equal("JPEG 40x30", TestSupport.Identify(Path.Combine(output, "photo.jpg")));
            Assert.Equal("JPEG 20x10", TestSupport.Identify(Path.Combine(output, "scan.jpg")));
            Assert.Equal(ImageItemState.Done, recorder.Last(0).State);
            Assert.Equal(ImageItemState.Done, recorder.Last(1).State);
            Assert.Equal(ImageItemState.Failed, recorder.Last(2).State);
            Assert.Equal("Unsupported or damaged image file.", recorder.Last(2).Error);
            Assert.Equal("File not found.", recorder.Last(3).Error);
            Assert.Equal(2, Directory.GetFiles(output).Length);
        }

        [Fact]
        public void NeverOverwritesTheOriginal()
        {
            string folder = TestSupport.NewFolder();
            string png = TestSupport.Picture(folder, "logo.png", 12, 12);
            byte[] original = File.ReadAllBytes(png);

            Convert("png", null, new Recorder(), CancellationToken.None, png);
            Convert("png", null, new Recorder(), CancellationToken.None, png);

            Assert.Equal(original, File.ReadAllBytes(png));
            Assert.Equal("PNG 12x12", TestSupport.Identify(Path.Combine(folder, "logo (converted).png")));
            Assert.Equal("PNG 12x12", TestSupport.Identify(Path.Combine(folder, "logo (2).png")));
        }

        [Fact]
        public void CancelWhileConvertingLeavesNoTemporaryFile()
        {
            string folder = TestSupport.NewFolder();
            string png = TestSupport.Picture(folder, "big.png", 64, 64);
            Recorder recorder = new Recorder();
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                recorder.OnReport = u => { if (u.State == ImageItemState.Converting) cts.Cancel(); };

                ImageConversionSummary summary = Convert("jpeg", null, recorder, cts.Token, png);

                Assert.True(summary.WasCanceled);
                Assert.Equal(ImageItemState.Canceled, recorder.Last(0).State);
            }
            Assert.Equal(new[] { png }, Directory.GetFiles(folder));
        }

        [Fact]
        public void DamagedEngineIsExtractedAgain()
        {
            string engine = ImageMagickLocator.EnsureEngine(null);
            string magick = ImageMagickLocator.MagickPath(engine);

            using (FileStream stream = new FileStream(magick, FileMode.Open)) stream.SetLength(4096);
            Assert.Equal(engine, ImageMagickLocator.EnsureEngine(null));
            Assert.True(new FileInfo(magick).Length >= 20971520);

            File.Delete(magick);
            Assert.Equal(engine, ImageMagickLocator.EnsureEngine(null));
            Assert.True(File.Exists(magick));
        }

        [Fact]
        public void ProbeFailuresAreNamedByTheFirstMatchingRule()
        {
            Func<string, object> describe = stderr => TestSupport.Call(typeof(ImageConversionEngine), "DescribeProbeFailure", stderr);
            Assert.Equal("File not found.", describe("unable to open image: No such file or directory; corrupt image"));
            Assert.Equal("Access denied while reading this file.", describe("Permission denied"));
            Assert.Equal("This image format is not supported.", describe("no decode delegate for this image format `XYZ'"));
            Assert.Equal("Unsupported or damaged image file.", describe("improper image header `a.png'"));
            Assert.Equal("This file is not a supported image.", describe(null));
        }

        [Fact]
        public void ConversionFailureTakesTheLastErrorLine()
        {
            Func<string, bool, object> describe = (stderr, timedOut) => TestSupport.Call(typeof(ImageConversionEngine), "DescribeConversionFailure", stderr, timedOut);
            Assert.Equal("The conversion timed out.", describe("error", true));
            Assert.Equal("convert: unable to write `b'", describe("warning: first\r\nconvert: no encode delegate failed\nconvert: unable to write `b'\nfinal words", false));
            Assert.Equal("last line", describe("first line\n  last line  \n\n", false));
            Assert.Equal("ImageMagick could not produce a valid output file.", describe(null, false));
        }

        [Fact]
        public void CleanErrorFlattensAndShortensMessages()
        {
            Func<string, string> clean = message => (string)TestSupport.Call(typeof(ImageConversionEngine), "CleanError", message);
            Assert.Equal("Conversion failed.", clean("  "));
            Assert.Equal("one  two", clean(" one\r\ntwo "));
            string shortened = clean(new string('x', 400));
            Assert.Equal(318, shortened.Length);
            Assert.EndsWith("x…", shortened);
        }

        [Fact]
        public void ArgumentsKeepFramesOnlyForMultiFrameFormats()
        {
            Func<string, int, object> build = (id, frames) =>
            {
                ImageOutputFormat format = ImageOutputFormats.ById(id);
                return TestSupport.Call(typeof(ImageConversionEngine), "BuildArguments", "in.gif", "out", format, format.DefaultPreset, frames);
            };
            Assert.Equal("-density 150 \"in.gif[0]\" -auto-orient -quality 90 -background white -alpha remove -alpha off \"JPEG:out\"", build("jpeg", 3));
            Assert.Equal("-density 150 \"in.gif\" -auto-orient -coalesce -layers Optimize \"GIF:out\"", build("gif", 3));
            Assert.Equal("-density 150 \"in.gif\" -auto-orient -compress lzw \"TIFF:out\"", build("tiff", 3));
            Assert.Equal("-density 150 \"in.gif[0]\" -auto-orient -layers Optimize \"GIF:out\"", build("gif", 1));
            Assert.Equal("-density 150 \"in.gif[0]\" -auto-orient \"BMP:out\"", build("bmp", 1));
        }
    }
}
