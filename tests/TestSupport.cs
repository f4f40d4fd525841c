using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The UI tests share one display and the engine's extracted folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IfcImage.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// A new empty folder under the temp folder, for one test's images and outputs.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ifc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes a plain image of the given size, as PNG or BMP by the file's extension.
        /// </summary>
        public static string Picture(string folder, string name, int width, int height)
        {
            string path = Path.Combine(folder, name);
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
                bitmap.Save(path, name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) ? ImageFormat.Bmp : ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// What Debian's identify reads from a file: "FORMAT WIDTHxHEIGHT".
        /// </summary>
        public static string Identify(string path)
        {
            ProcessStartInfo psi = new ProcessStartInfo("identify", "-format \"%m %wx%h\" \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(psi))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Calls a non-public method, as the program's own handlers and overrides are reached by a
        /// user's clicks and keys.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                if (method != null) return method.Invoke(method.IsStatic ? null : target, args);
            }
            throw new MissingMethodException(type.Name, name);
        }

        /// <summary>
        /// Every control of type T under root, in the order they were added.
        /// </summary>
        public static T[] All<T>(Control root) where T : Control
        {
            return root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c))).ToArray();
        }

        public static Label LabelWith(Control root, string text)
        {
            return All<Label>(root).FirstOrDefault(l => l.Text == text);
        }

        /// <summary>
        /// Pumps the UI thread's messages until the condition holds, for at most 60 seconds.
        /// </summary>
        public static void Pump(Func<bool> until)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Timed out waiting for the window.");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
