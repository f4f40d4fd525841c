/*
 * Converts a batch of image files one at a time by running a bundled ImageMagick executable as a
 * child process, reporting progress as it goes. ConvertAsync runs ConvertCore on the thread pool.
 * ConvertCore prepares the engine once, then for each item it probes the file with identify, picks
 * an output folder and a free file name, converts into a hidden temporary file and renames that
 * file into place. Every item ends as succeeded, failed or canceled in the returned summary. A
 * cancellation stops the loop after the current item is marked canceled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IfcImage
{
    /// <summary>
    /// Holds no per-instance state. Each ConvertAsync call works only from its own request and a
    /// local summary, so separate calls do not share counters.
    /// </summary>
    sealed class ImageConversionEngine
    {
        static readonly Regex ImageLineRegex = new Regex(
            @"^\s*(\d+)\s+(\d+)\s+([^\s]+)\s+(\d+)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Carries what identify reported for one input. HasImage is true only when width and
        /// height both parsed as positive numbers; otherwise Error holds a user-facing reason.
        /// FrameCount defaults to 1, so a missing or invalid count makes the file single-frame.
        /// </summary>
        sealed class ProbeResult
        {
            public bool HasImage { get; set; }
            public string Error { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public string FormatText { get; set; }
            public int FrameCount { get; set; } = 1;
        }

        /// <summary>
        /// Result of one child-process run. Canceled and TimedOut are set when the wait loop killed
        /// the process. ExitCode is then the real code if the process had exited by the time it was
        /// read, or -1.
        /// </summary>
        sealed class ProcessOutcome
        {
            public int ExitCode { get; set; }
            public bool Canceled { get; set; }
            public bool TimedOut { get; set; }
            public string Stdout { get; set; }
            public string Stderr { get; set; }
        }

        public Task<ImageConversionSummary> ConvertAsync(ImageConversionRequest request, IProgress<ImageConversionUpdate> progress, CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run means a token already canceled before the work starts
            // yields a canceled task without running ConvertCore. Once ConvertCore is running,
            // cancellation is observed inside its loop.
            return Task.Run(() => ConvertCore(request, progress, cancellationToken), cancellationToken);
        }

        private ImageConversionSummary ConvertCore(ImageConversionRequest request, IProgress<ImageConversionUpdate> progress, CancellationToken token)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.Items == null || request.Items.Count == 0) throw new ArgumentException("No files were provided.");
            if (request.Format == null) throw new ArgumentException("No output format was selected.");
            // A null Quality falls back to the format's default preset, and this fallback is
            // written into the caller's request object.
            if (request.Quality == null) request.Quality = request.Format.DefaultPreset;

            var summary = new ImageConversionSummary { Total = request.Items.Count };

            if (progress != null) progress.Report(ImageConversionUpdate.Global("Starting the image engine…"));
            // Engine preparation can take a while on first use, and its status messages are
            // forwarded as global updates. If preparation fails, the exception leaves ConvertCore
            // before any item is touched.
            var engine = ImageMagickLocator.EnsureEngine(msg =>
            {
                if (progress != null) progress.Report(ImageConversionUpdate.Global(msg));
            });
            var magick = ImageMagickLocator.MagickPath(engine);

            for (int i = 0; i < request.Items.Count; i++)
            {
                // Cancellation between items throws out of ConvertCore with the Task.Run token, so
                // the returned task ends canceled and no final summary update is reported.
                token.ThrowIfCancellationRequested();
                ImageItem item = request.Items[i];
                // Counts the items finished so far, whatever their outcome, so each item advances
                // the progress by exactly one. Example: with 4 items, after one success and one
                // failure completedBefore is 2, and finishing this item reports Overall(3, 4) =
                // 75.
                int completedBefore = summary.Succeeded + summary.Failed + summary.Canceled;

                if (!File.Exists(item.InputPath))
                {
                    summary.Failed++;
                    if (summary.FirstError == null) summary.FirstError = "File not found.";
                    ReportFailure(progress, item, "File not found.", completedBefore, summary);
                    continue;
                }

                progress?.Report(new ImageConversionUpdate
                {
                    Index = item.Index,
                    State = ImageItemState.Analyzing,
                    OverallPercent = Overall(completedBefore, summary.Total),
                    Completed = completedBefore,
                    Total = summary.Total
                });

                // 1) Read the file with identify, so non-images and damaged files are rejected before we write anything.
                ProbeResult probe;
                try
                {
                    probe = Probe(magick, engine, item.InputPath, token);
                }
                catch (OperationCanceledException)
                {
                    // An item canceled while being probed counts as Canceled and is reported as
                    // finished, then the loop stops. Items after it get no update and stay in
                    // whatever state they had.
                    summary.Canceled++;
                    summary.WasCanceled = true;
                    progress?.Report(new ImageConversionUpdate
                    {
                        Index = item.Index,
                        State = ImageItemState.Canceled,
                        Error = "Conversion canceled.",
                        OverallPercent = Overall(completedBefore + 1, summary.Total),
                        Completed = completedBefore + 1,
                        Total = summary.Total
                    });
                    break;
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    string msg = CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = msg;
                    ReportFailure(progress, item, msg, completedBefore, summary);
                    continue;
                }

                // Probe returns normally for a file that identify could not read, with HasImage
                // false and an Error derived from stderr.
                if (!probe.HasImage)
                {
                    summary.Failed++;
                    string msg = probe.Error ?? "This file is not a supported image.";
                    if (summary.FirstError == null) summary.FirstError = msg;
                    ReportFailure(progress, item, msg, completedBefore, summary);
                    continue;
                }

                // 2) Work out where the output has to go.
                string outputDirectory;
                try
                {
                    // An empty OutputFolder means writing next to each input. A bare relative file
                    // name has no directory part, so the current directory is used, which is where
                    // File.Exists resolved it.
                    outputDirectory = string.IsNullOrWhiteSpace(request.OutputFolder) ? Path.GetDirectoryName(item.InputPath) : request.OutputFolder;
                    if (string.IsNullOrWhiteSpace(outputDirectory)) outputDirectory = Environment.CurrentDirectory;
                    Directory.CreateDirectory(outputDirectory);
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    string msg = "Cannot write to the output folder: " + CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = msg;
                    ReportFailure(progress, item, msg, completedBefore, summary);
                    continue;
                }
                // The reserved set is new for each item, so it only prevents GetUniqueOutputPath
                // from choosing the same name twice within one call. Clashes with earlier items'
                // outputs are caught by File.Exists, because those files are already on disk.
                var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string finalOutput = GetUniqueOutputPath(item.InputPath, outputDirectory, request.Format.Extension, reserved);
                // The temporary name starts with a dot and carries the first 8 hex characters of a
                // new GUID; for example, photo.png becomes ".photo.1a2b3c4d.png". Because it sits
                // in the output folder, the final File.Move stays within one directory.
                string tempOutput = Path.Combine(outputDirectory, "." + Path.GetFileNameWithoutExtension(finalOutput) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + request.Format.Extension);

                progress?.Report(new ImageConversionUpdate
                {
                    Index = item.Index,
                    State = ImageItemState.Converting,
                    OutputPath = finalOutput,
                    Width = probe.Width,
                    Height = probe.Height,
                    FrameCount = probe.FrameCount,
                    FormatText = probe.FormatText,
                    OverallPercent = Overall(completedBefore, summary.Total),
                    Completed = completedBefore,
                    Total = summary.Total
                });

                // 3) Convert into a temporary file in the same folder, then move it into place only on success.
                try
                {
                    string args = BuildArguments(item.InputPath, tempOutput, request.Format, request.Quality, probe.FrameCount);
                    // A timeout of 0 disables the time limit, so a conversion runs until the
                    // process exits or is canceled.
                    ProcessOutcome result = RunProcess(magick, engine, args, token, 0);
                    if (result.Canceled) throw new OperationCanceledException(token);
                    // A zero exit code is not enough on its own: a missing or empty temporary file
                    // also counts as failure, and the message is taken from stderr.
                    if (result.ExitCode != 0 || !File.Exists(tempOutput) || new FileInfo(tempOutput).Length == 0)
                    {
                        throw new InvalidOperationException(DescribeConversionFailure(result.Stderr, result.TimedOut));
                    }

                    // File.Move never overwrites, so if the name was taken in the meantime
                    // the output gets the next available (n) name instead.
                    try
                    {
                        File.Move(tempOutput, finalOutput);
                    }
                    catch (IOException)
                    {
                        // The retry uses a fresh reserved set because the first name now exists on
                        // disk and File.Exists skips it. If this second move also throws, the
                        // general handler below deletes the temporary file and marks the item
                        // failed.
                        string retry = GetUniqueOutputPath(item.InputPath, outputDirectory, request.Format.Extension, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        File.Move(tempOutput, retry);
                        finalOutput = retry;
                    }

                    summary.Succeeded++;
                    // Only the folder of the first successful item is recorded.
                    if (summary.LastOutputFolder == null) summary.LastOutputFolder = outputDirectory;
                    int done = completedBefore + 1;
                    progress?.Report(new ImageConversionUpdate
                    {
                        Index = item.Index,
                        State = ImageItemState.Done,
                        OutputPath = finalOutput,
                        Width = probe.Width,
                        Height = probe.Height,
                        FrameCount = probe.FrameCount,
                        FormatText = probe.FormatText,
                        OverallPercent = Overall(done, summary.Total),
                        Completed = done,
                        Total = summary.Total
                    });
                }
                catch (OperationCanceledException)
                {
                    // A killed process may leave a partly written temporary file, so it is removed
                    // before the item is reported as canceled.
                    TryDelete(tempOutput);
                    summary.Canceled++;
                    summary.WasCanceled = true;
                    progress?.Report(new ImageConversionUpdate
                    {
                        Index = item.Index,
                        State = ImageItemState.Canceled,
                        Error = "Conversion canceled.",
                        OverallPercent = Overall(completedBefore + 1, summary.Total),
                        Completed = completedBefore + 1,
                        Total = summary.Total
                    });
                    break;
                }
                catch (Exception ex)
                {
                    TryDelete(tempOutput);
                    summary.Failed++;
                    string msg = CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = msg;
                    ReportFailure(progress, item, msg, completedBefore, summary);
                }
            }

            // Without cancellation every item was handled, so 100 is reported directly. After
            // cancellation the percentage leaves out the canceled item. Example: 1 success, 1
            // failure and 1 canceled out of 5 reports 40, while Completed is 3.
            progress?.Report(new ImageConversionUpdate
            {
                OverallPercent = summary.WasCanceled ? Overall(summary.Succeeded + summary.Failed, summary.Total) : 100,
                Completed = summary.Succeeded + summary.Failed + summary.Canceled,
                Total = summary.Total
            });

            return summary;
        }

        /// <summary>
        /// Callers increment summary.Failed and set FirstError before calling, so this only sends
        /// the Failed update. It counts the item as finished, using completedBefore + 1.
        /// </summary>
        static void ReportFailure(IProgress<ImageConversionUpdate> progress, ImageItem item, string error, int completedBefore, ImageConversionSummary summary)
        {
            if (progress == null) return;
            progress.Report(new ImageConversionUpdate
            {
                Index = item.Index,
                State = ImageItemState.Failed,
                Error = error,
                OverallPercent = Overall(completedBefore + 1, summary.Total),
                Completed = completedBefore + 1,
                Total = summary.Total
            });
        }

        /// <summary>
        /// Rounds to the nearest whole percent and clamps the result to 0..100. For 1 of 3 files,
        /// 33.33 becomes 33; for 2 of 3, 66.67 becomes 67. A zero or negative total returns 0
        /// instead of dividing.
        /// </summary>
        static int Overall(int completedFiles, int total)
        {
            if (total <= 0) return 0;
            return (int)Math.Max(0, Math.Min(100, Math.Round(completedFiles * 100.0 / total)));
        }

        // ---------- Command line ----------

        static string BuildArguments(string input, string output, ImageOutputFormat format, ImageQualityPreset quality, int frameCount)
        {
            // Builds the arguments in this order: density, input, auto-orient, optional coalesce,
            // quality options, then the output. The density setting precedes the input because
            // ImageMagick applies settings to images read after them.
            var sb = new StringBuilder();
            // Modest density keeps vectors (SVG/PDF/EPS/AI) readable without producing huge rasters.
            sb.Append("-density 150 ");
            string source = input;
            // Only the first frame/page is taken unless the output format keeps several frames.
            if (!format.MultiFrame || frameCount <= 1)
            {
                // The [0] suffix selects the first frame or page, so a 10-page PDF converted to
                // PNG yields only page one. A multi-frame format with a single-frame source also
                // gets [0], which reads that same single frame.
                source = input + "[0]";
            }
            sb.Append(Quote(source)).Append(' ');
            sb.Append("-auto-orient ");
            if (format.MultiFrame && frameCount > 1)
            {
                // Coalesce animated sources so every frame is written complete.
                if (format.Id == "gif" || format.Id == "webp" || format.Id == "mng")
                {
                    sb.Append("-coalesce ");
                }
            }
            string qualityArgs = format.BuildQualityArguments(quality);
            if (!string.IsNullOrWhiteSpace(qualityArgs))
            {
                sb.Append(qualityArgs).Append(' ');
            }
            // The coder prefix names the encoder explicitly instead of leaving it to the
            // extension, producing an argument such as "tiff:C:\out\.a.1a2b3c4d.tif".
            sb.Append(Quote(format.Coder + ":" + output));
            return sb.ToString();
        }

        // ---------- Metadata ----------

        static ProbeResult Probe(string magick, string engineDirectory, string input, CancellationToken token)
        {
            // identify applies the format string to every frame, so a multi-frame file prints one
            // width/height/format/count line per frame. The probe is limited to 45 seconds.
            string args = "identify -format \"%w %h %m %n\\n\" " + Quote(input);
            ProcessOutcome o = RunProcess(magick, engineDirectory, args, token, 45000);
            if (o.Canceled) throw new OperationCanceledException(token);
            if (o.TimedOut) throw new InvalidOperationException("Timed out while reading this image.");

            var result = new ProbeResult();
            // Splitting on all whitespace turns the output into one token stream. A 3-frame GIF
            // printing "400 300 GIF 3" three times still yields tokens 0 to 3 from the first line.
            string[] tokens = (o.Stdout ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            int w, h;
            // Both dimensions must parse and be positive. Anything else, including empty output
            // from an unreadable file, leaves HasImage false.
            if (tokens.Length >= 4 && int.TryParse(tokens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
                && int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out h) && w > 0 && h > 0)
            {
                // Remaining tokens of the first frame: format, frame count.
                result.HasImage = true;
                result.Width = w;
                result.Height = h;
                result.FormatText = tokens[2].Trim().ToUpperInvariant();
                int fc;
                if (int.TryParse(tokens[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out fc) && fc > 0)
                {
                    result.FrameCount = fc;
                }
                else
                {
                    result.FrameCount = 1;
                }
            }

            if (!result.HasImage)
            {
                result.Error = DescribeProbeFailure(o.Stderr);
            }
            return result;
        }

        /// <summary>
        /// Maps lowercased stderr to a fixed message by substring, and the first matching check
        /// wins. For example, stderr containing both "no decode delegate" and "corrupt" gives the
        /// unsupported-format message. Empty stderr gives the generic message.
        /// </summary>
        static string DescribeProbeFailure(string stderr)
        {
            string text = (stderr ?? string.Empty).ToLowerInvariant();
            if (text.Contains("no such file") || text.Contains("cannot find the file")) return "File not found.";
            if (text.Contains("permission denied") || text.Contains("access is denied")) return "Access denied while reading this file.";
            if (text.Contains("no decode delegate") || text.Contains("no decode")) return "This image format is not supported.";
            if (text.Contains("improper image header") || text.Contains("insufficient image data") || text.Contains("unexpected end-of-file") || text.Contains("corrupt")) return "Unsupported or damaged image file.";
            return "This file is not a supported image.";
        }

        static string DescribeConversionFailure(string stderr, bool timedOut)
        {
            if (timedOut) return "The conversion timed out.";
            var lines = (stderr ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // Keeps only lines mentioning one of these keywords, compared without regard to case.
            var errorLine = lines.Where(l => l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                || l.IndexOf("unable", StringComparison.OrdinalIgnoreCase) >= 0
                || l.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0
                || l.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0
                || l.IndexOf("no decode", StringComparison.OrdinalIgnoreCase) >= 0
                || l.IndexOf("not authorized", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Picks the last keyword line, or else the last nonempty line. For example, a warning
            // followed by "magick: unable to open image" yields the latter. With no stderr at all,
            // the generic message below is used.
            string message = errorLine.Count > 0 ? errorLine[errorLine.Count - 1] : (lines.Count > 0 ? lines[lines.Count - 1] : null);
            if (string.IsNullOrWhiteSpace(message)) message = "ImageMagick could not produce a valid output file.";
            return CleanError(message);
        }

        /// <summary>
        /// Flattens the message to one line. Text over 320 characters is cut to its first 317
        /// characters plus an ellipsis. Null or blank input becomes "Conversion failed.".
        /// </summary>
        static string CleanError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "Conversion failed.";
            string text = message.Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > 320) text = text.Substring(0, 317) + "…";
            return text;
        }

        // ---------- Output naming ----------

        static string GetUniqueOutputPath(string inputPath, string outputDirectory, string extension, HashSet<string> reserved)
        {
            // Tries "name.ext", then "name (converted).ext", then "name (2).ext", "name (3).ext"
            // and so on, skipping any name that exists, is reserved or equals the input path.
            // Example: converting photo.png to PNG in its own folder gives "photo
            // (converted).png", or "photo (2).png" if that name is also taken.
            string baseName = Path.GetFileNameWithoutExtension(inputPath);
            string candidate = Path.Combine(outputDirectory, baseName + extension);
            string source = Path.GetFullPath(inputPath);
            if (SamePath(candidate, source) || File.Exists(candidate) || reserved.Contains(candidate))
            {
                candidate = Path.Combine(outputDirectory, baseName + " (converted)" + extension);
            }

            int counter = 2;
            while (File.Exists(candidate) || reserved.Contains(candidate) || SamePath(candidate, source))
            {
                candidate = Path.Combine(outputDirectory, baseName + " (" + counter + ")" + extension);
                counter++;
            }
            reserved.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Compares full paths without regard to case. A path that GetFullPath rejects counts as
        /// different.
        /// </summary>
        static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // ---------- Process ----------

        static string Quote(string value)
        {
            // Wraps the value in double quotes and backslash-escapes embedded quotes. A null value
            // becomes an empty quoted argument.
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        static ProcessOutcome RunProcess(string executable, string engineDirectory, string arguments, CancellationToken token, int timeoutMs)
        {
            // Runs the executable with both output streams redirected and polls about every 100 ms
            // for exit, cancellation or timeout. The output events arrive on other threads, so the
            // buffers are only touched under gate.
            var outcome = new ProcessOutcome();
            var stderr = new StringBuilder();
            var stdout = new StringBuilder();
            var gate = new object();

            var psi = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                // Relative paths in the arguments resolve as File.Exists resolved them, against
                // the process's current directory, not the engine folder.
                WorkingDirectory = Environment.CurrentDirectory
            };
            // Keep ImageMagick self-contained: its configuration comes from the engine folder.
            psi.EnvironmentVariables["MAGICK_HOME"] = engineDirectory;
            psi.EnvironmentVariables["MAGICK_CONFIGURE_PATH"] = engineDirectory;
            // If the dedicated temporary folder cannot be created, the variable is left unset and
            // ImageMagick falls back to its own default.
            string tempDir = Path.Combine(Path.GetTempPath(), "IFC NXT", "tmp");
            try { Directory.CreateDirectory(tempDir); psi.EnvironmentVariables["MAGICK_TEMPORARY_PATH"] = tempDir; } catch { }

            using (var process = new Process { StartInfo = psi })
            {
                // Once a buffer passes 262144 characters, its oldest 131072 are dropped, so a
                // chatty process keeps only its most recent output. DescribeConversionFailure
                // reads from the end of that output.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (gate) { stdout.AppendLine(e.Data); if (stdout.Length > 262144) stdout.Remove(0, 131072); } };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (gate) { stderr.AppendLine(e.Data); if (stderr.Length > 262144) stderr.Remove(0, 131072); } };

                // Checking before Start avoids launching a process only to kill it. The exception
                // propagates out, and the using block disposes the Process.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                var stopwatch = Stopwatch.StartNew();
                bool exited = false;
                while (!exited)
                {
                    if (token.IsCancellationRequested)
                    {
                        TryKill(process);
                        outcome.Canceled = true;
                        break;
                    }
                    if (timeoutMs > 0 && stopwatch.ElapsedMilliseconds > timeoutMs)
                    {
                        TryKill(process);
                        outcome.TimedOut = true;
                        break;
                    }
                    // Returns true once the process exits, which ends the loop; otherwise the
                    // token and the timer are checked again.
                    exited = process.WaitForExit(100);
                }

                // After a kill, the code waits up to 1.5 s more. After a normal exit, the
                // parameterless WaitForExit also waits for the redirected streams to reach
                // end-of-file, so stdout and stderr are complete before they are read.
                if (!exited)
                {
                    process.WaitForExit(1500);
                }
                else
                {
                    process.WaitForExit();
                }

                // If the process cannot be confirmed as exited, the exit code is recorded as -1.
                try { outcome.ExitCode = process.HasExited ? process.ExitCode : -1; } catch { outcome.ExitCode = -1; }
                lock (gate)
                {
                    outcome.Stdout = stdout.ToString();
                    outcome.Stderr = stderr.ToString();
                }
            }
            return outcome;
        }

        static void TryKill(Process process)
        {
            // Failures are ignored, for example when the process exits between the HasExited check
            // and Kill.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1500); } } catch { }
        }

        static void TryDelete(string path)
        {
            // A file that cannot be deleted is left in place without an error.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
