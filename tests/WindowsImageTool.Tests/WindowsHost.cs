using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsImageTool.Works;
using Xunit;

namespace WindowsImageTool.Tests
{
    /// <summary>
    /// Runs the stages against the stand-ins of stubs/ (see stubs/windows-host): WIM files made
    /// with wimlib-imagex, folders bind-mounted on themselves as drives of their own.
    /// </summary>
    internal static class WindowsHost
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteFile(string folder, string relativePath, string text = "x")
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static string Run(string program, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, string.Join(" ", arguments.Select(a => "\"" + a + "\"")));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + startInfo.Arguments + ": " + output);
                return output;
            }
        }

        /// <summary>
        /// A WIM file with one edition for each architecture given ("9" x64, "0" x86, null none),
        /// each holding the file edition.txt.
        /// </summary>
        public static string MakeWim(string path, params string[] architectures)
        {
            for (int i = 0; i < architectures.Length; i++)
            {
                string content = NewFolder();
                WriteFile(content, "edition.txt", "edition " + (i + 1));
                Run("wimlib-imagex", i == 0 ? "capture" : "append", content, path, "Edition " + (i + 1));
                Directory.Delete(content, true);
                if (architectures[i] != null)
                    Run("wimlib-imagex", "info", path, (i + 1).ToString(), "--image-property", "WINDOWS/ARCH=" + architectures[i]);
            }
            return path;
        }

        public static string ImageFiles(string wimPath, int index)
        {
            return Run("wimlib-imagex", "dir", wimPath, index.ToString());
        }

        /// <summary>
        /// A new folder mounted on itself, so that DriveInfo names it as a drive.
        /// </summary>
        public static string MountDrive()
        {
            string folder = NewFolder();
            Run("mount", "--bind", folder, folder);
            return folder;
        }

        public static void UnmountDrive(string folder)
        {
            Run("umount", folder);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs a stage's worker as MainWindow does, its progress and completion raised in order on
        /// the worker's thread; the statuses it reports are collected. The worker may be run again.
        /// </summary>
        public static RunWorkerCompletedEventArgs RunStage(BackgroundWorker worker, object argument, List<DriveStatus> statuses)
        {
            RunWorkerCompletedEventArgs completed = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                ProgressChangedEventHandler progress = (sender, e) => statuses.Add((DriveStatus)e.UserState);
                RunWorkerCompletedEventHandler complete = (sender, e) => { completed = e; done.Set(); };
                worker.ProgressChanged += progress;
                worker.RunWorkerCompleted += complete;
                SynchronizationContext previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new InlineContext());
                try
                {
                    worker.RunWorkerAsync(argument);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
                Assert.True(done.WaitOne(TimeSpan.FromMinutes(3)));
                worker.ProgressChanged -= progress;
                worker.RunWorkerCompleted -= complete;
            }
            Assert.Null(completed.Error);
            return completed;
        }

        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                callback(state);
            }
        }
    }
}
