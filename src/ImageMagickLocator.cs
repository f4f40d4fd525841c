/*
 * Supplies the folder of a usable ImageMagick executable, extracting a zip embedded in the
 * assembly when needed. EnsureEngine tries a folder under local application data, then one under
 * the temp folder. It caches the first folder that passes IsUsable in a static field, so later
 * calls in the process skip extraction while that copy stays valid. Extraction unpacks into a
 * uniquely named staging folder beside the target and moves it into place only after every entry
 * is written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace IfcImage
{
    // Extracts the bundled ImageMagick engine.
    // The zip is embedded as a resource so the tool is a single file.
    static class ImageMagickLocator
    {
        const string ResourceName = "IfcImage.magick.zip";
        const string EngineFolderName = "7.1.2-36";
        const long MinimumValidSize = 20971520L; // any smaller magick.exe is treated as damaged

        /// <summary>
        /// Serializes checking and extraction so that concurrent callers never extract into the
        /// same folder at once.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// Cached result shared by all calls. It is read without the lock on the fast path and
        /// checked again under the lock.
        /// </summary>
        static string _resolvedDirectory;

        // Makes sure a usable magick.exe exists and returns its containing folder.
        // Strategy: first choice is LocalAppData (persistent); if the antivirus or permissions
        // block the path, the engine is extracted into the user's temp folder instead.
        public static string EnsureEngine(Action<string> status)
        {
            // The fast path re-validates the cached folder on every call, so a deleted or damaged
            // engine is detected and prepared again.
            if (!string.IsNullOrEmpty(_resolvedDirectory) && IsUsable(_resolvedDirectory)) return _resolvedDirectory;

            lock (Gate)
            {
                if (!string.IsNullOrEmpty(_resolvedDirectory) && IsUsable(_resolvedDirectory)) return _resolvedDirectory;

                string[] roots =
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IFC NXT", "engine"),
                    Path.Combine(Path.GetTempPath(), "IFC NXT", "engine")
                };

                Exception lastError = null;
                // An exception at one root only records the error and moves on to the next root. A
                // root where extraction finishes but IsUsable still fails also falls through, and
                // the final exception carries the last recorded error as its inner exception.
                foreach (string root in roots)
                {
                    try
                    {
                        Directory.CreateDirectory(root);
                        string target = Path.Combine(root, EngineFolderName);
                        if (IsUsable(target)) { _resolvedDirectory = target; return target; }

                        if (status != null) status("Preparing the image engine (first run only)…");
                        ExtractEngine(target);
                        if (IsUsable(target)) { _resolvedDirectory = target; return target; }
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                    }
                }

                throw new InvalidOperationException("The built-in ImageMagick engine could not be prepared. Make sure your antivirus is not blocking the app and try again.", lastError);
            }
        }

        public static string MagickPath(string engineDirectory)
        {
            return Path.Combine(engineDirectory, "magick.exe");
        }

        static void ExtractEngine(string target)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidOperationException("The embedded ImageMagick engine is missing from this build.");

                string targetDir = Path.GetDirectoryName(target);
                if (string.IsNullOrEmpty(targetDir)) throw new InvalidOperationException("Invalid engine path.");
                // The staging name includes a new GUID, so parallel or leftover staging folders
                // never share a name.
                string staging = target + ".tmp-" + Guid.NewGuid().ToString("N");

                try
                {
                    Directory.CreateDirectory(staging);
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string fullName = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                            string destination = Path.GetFullPath(Path.Combine(staging, fullName));
                            string stagingFull = Path.GetFullPath(staging);
                            // Every entry must resolve inside the staging folder. An entry name
                            // whose ".." segments lead elsewhere aborts the whole extraction, and
                            // staging is removed.
                            if (!destination.StartsWith(stagingFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("Invalid archive entry.");
                            }

                            if (string.IsNullOrEmpty(entry.Name)) // directory entry
                            {
                                Directory.CreateDirectory(destination);
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                entry.ExtractToFile(destination, true);
                            }
                        }
                    }

                    // Move the extracted set into place. If the target folder already holds a usable copy that
                    // cannot be removed, keep it and drop staging — it is still the same engine.
                    if (Directory.Exists(target))
                    {
                        try
                        {
                            Directory.Delete(target, true);
                        }
                        catch
                        {
                            // A recursive delete can fail partway, so the remaining target is
                            // checked again; it is kept only if it is still usable.
                            if (IsUsable(target)) { TryDeleteDirectory(staging); return; }
                            throw;
                        }
                    }
                    // Directory.Move fails when the target exists, which is why any old copy is
                    // removed first.
                    Directory.Move(staging, target);
                }
                catch
                {
                    // Any failure, including an invalid entry or a failed move, removes the
                    // staging folder before rethrowing.
                    TryDeleteDirectory(staging);
                    throw;
                }
            }
        }

        // A quick sanity check so a half-extracted folder (interrupted run, locked files)
        // is never handed to ImageMagick.
        static bool IsUsable(string directory)
        {
            try
            {
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return false;
                string exe = Path.Combine(directory, "magick.exe");
                if (!File.Exists(exe)) return false;
                // A truncated file fails the size check, and a file with other content fails the
                // check for the "MZ" header that Windows executables begin with. Any I/O error
                // counts as unusable.
                if (new FileInfo(exe).Length < MinimumValidSize) return false;
                using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int m = fs.ReadByte();
                    int z = fs.ReadByte();
                    return m == 'M' && z == 'Z';
                }
            }
            catch
            {
                return false;
            }
        }

        static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }
    }
}
