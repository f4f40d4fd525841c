// Stand-in for ImageMagick 7's magick.exe, the engine that IFC NXT bundles on Windows and that
// can't be had or run here. It hands each call on to Debian's ImageMagick 6 (package
// imagemagick): "magick identify ARGS…" runs "identify ARGS…", any other call runs
// "convert ARGS…", with the arguments unchanged. The process replaces itself with that command
// (execvp), so stdout, stderr and the exit code are ImageMagick's own, and a kill of this process
// stops the conversion as it would stop magick.exe.
using System;
using System.Runtime.InteropServices;

namespace MagickStandIn
{
    internal static class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int execvp(string file, string[] argv);

        private static int Main(string[] args)
        {
            bool identify = args.Length > 0 && args[0] == "identify";
            string command = identify ? "identify" : "convert";
            // argv[0] is the command itself, and execvp wants the list closed by a null entry.
            string[] argv = new string[args.Length + (identify ? 1 : 2)];
            argv[0] = command;
            Array.Copy(args, identify ? 1 : 0, argv, 1, args.Length - (identify ? 1 : 0));
            execvp(command, argv);
            Console.Error.WriteLine("magick: could not run " + command + " (error " + Marshal.GetLastWin32Error() + ")");
            return 127;
        }
    }
}
