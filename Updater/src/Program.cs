/*
 * Copies every file under a source directory into a target directory tree, keeping relative paths,
 * then deletes the source and starts an executable. It takes three positional arguments and waits
 * five seconds before touching any files. On any failure it writes the exception to a log in the
 * target directory and does not launch the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(string.Format("Args count: {0}", args.Length));

            for (int i = 0; i < args.Length; i++)
            {
                Console.WriteLine(string.Format("[{0}] = {1}", i, args[i]));
            }

            // With fewer than three arguments it prints usage and exits, and any arguments after
            // the third are ignored.
            if (args.Length < 3)
            {
                Console.WriteLine("Not enough parameter");
                Console.WriteLine("Usage:");
                Console.WriteLine("Updater.exe [targetDir] [sourceDir] [app.Exe]");
                return;
            }

            string targetDir = args[0];
            string sourceDir = args[1];
            string appExe = args[2];

            Console.WriteLine("targetDir:" + targetDir);
            Console.WriteLine("sourceDir:" + sourceDir);
            Console.WriteLine("appExe:" + appExe);

            Console.WriteLine("Waiting");
            // This is a fixed five-second pause; nothing checks whether the target files are free.
            Thread.Sleep(5000);

            try
            {
                foreach (string srcPath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                {
                    // For "C:\s" (or "C:\s\") and "C:\s\bin\a.dll" this leaves "bin\a.dll".
                    string relativePath = Path.GetRelativePath(sourceDir, srcPath);
                    string dstPath = Path.Combine(targetDir, relativePath);

                    string dstDir = Path.GetDirectoryName(dstPath);
                    if (!Directory.Exists(dstDir))
                    {
                        Directory.CreateDirectory(dstDir);
                    }

                    Console.WriteLine("Copy " + srcPath + " to " + dstPath );
                    // Overwrite is true, so existing target files are replaced, while files that
                    // exist only in the target are left alone.
                    File.Copy(srcPath, dstPath, true);
                }

                Console.WriteLine("Delete " + sourceDir);
                // This runs only after every copy succeeded, since any exception jumps straight to
                // the catch.
                Directory.Delete(sourceDir, true);

                Console.WriteLine("string " + appExe);
                Process.Start(appExe);
            }
            catch (Exception e)
            {
                // The log goes in the root of targetDir and replaces any earlier log there.
                File.WriteAllText(Path.Combine(targetDir, "update_error.log"), e.ToString());
                Console.WriteLine("Error:" + e.ToString());
            }
        }
    }
}
