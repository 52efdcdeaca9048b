/*
 * Prepares a destination drive on a BackgroundWorker thread after SetActiveDrive has validated the
 * source and destination roots and stored their DriveInfo objects. DoWork takes one of two paths
 * chosen by DiskPartOption. The default runs DiskPartition.CreatePartition with a fixed volume
 * label, while the other formats the drive and then sets it active through native calls in
 * IoWrapper.dll. Each step is announced through UpdateStatus, and a failed step ends with
 * DriveNotReady at 100 and Result set to false. The class also holds a routine that writes boot
 * code to the destination by running bootsect.exe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Security.Permissions;
//
using Microsoft.VisualBasic;
//
using System.Runtime.InteropServices;
//
using Norrano.Dism.Utilities;
using Norrano.Diagnostics;
using Norrano.Xml;
//

namespace WindowsImageTool.Works
{
    #region FormatDiskBackgroundWorker
    class FormatDiskBackgroundWorker : BackgroundWorker
    {
        #region Constructor
        public FormatDiskBackgroundWorker()
        {
            //
            SourceDrive = null;
            DestinationDrive = null;
            Status = DriveStatus.NoDevices;
            // True selects the DiskPart path in DoWork.
            DiskPartOption = true;
            //
            WorkerSupportsCancellation = true;
            // ReportProgress throws unless WorkerReportsProgress is set, and UpdateStatus calls it
            // at every step.
            WorkerReportsProgress = true;
            //
            this.DoWork += new DoWorkEventHandler(FormatDiskBackgroundWorker_DoWork);
            //
        }
        #endregion

        #region Property
        //
        public DriveInfo SourceDrive { get; set; }
        public DriveInfo DestinationDrive { get; set; }
        public DriveStatus Status { get; set; }
        public bool DiskPartOption { get; set; }
        //
        #endregion

        #region Method
        // Methods
        public DriveStatus SetActiveDrive(string sourceRootPath, string destinationRootPath)
        {
            // Uses the same checks and status mapping as the copy worker's SetActiveDrive. The
            // difference is that drive objects come from DiskAid.GetDriveInfo and no files are
            // counted; any exception inside the try gives NoDevices.
            DriveStatus returnValue = DriveStatus.NoDevices;
            //
            if (string.IsNullOrEmpty(sourceRootPath) ||
                string.IsNullOrWhiteSpace(sourceRootPath))
            {
                returnValue = DriveStatus.NoDevices;
                return returnValue;
            }
            //
            if (string.IsNullOrEmpty(destinationRootPath) ||
                string.IsNullOrWhiteSpace(destinationRootPath))
            {
                returnValue = DriveStatus.NoDevices;
                return returnValue;
            }
            //
            if (string.Compare(sourceRootPath, destinationRootPath, true, CultureInfo.InvariantCulture) == 0)
            {
                returnValue = DriveStatus.NoDevices;
                return returnValue;
            }
            //
            if (Directory.Exists(sourceRootPath) == false)
            {
                returnValue = DriveStatus.NoMedia;
                return returnValue;
            }
            //
            if (Directory.Exists(destinationRootPath) == false)
            {
                returnValue = DriveStatus.IncompatibleDevice;
                return returnValue;
            }
            //
            try
            {
                SourceDrive = DiskAid.GetDriveInfo(sourceRootPath);
                DestinationDrive = DiskAid.GetDriveInfo(destinationRootPath);
                //
                returnValue = DriveStatus.DeviceTooSmall;
                // 4294967296 bytes is 4 GiB. A smaller destination, or one smaller than the
                // source, gives DeviceTooSmall.
                if (DestinationDrive.TotalSize < 4294967296L)
                {
                    return returnValue;
                }
                //
                if (DestinationDrive.TotalSize < SourceDrive.TotalSize)
                {
                    return returnValue;
                }
                //
                returnValue = DriveStatus.Ready;
                //

            }
            catch
            {
                returnValue = DriveStatus.NoDevices;
            }
            //
            return returnValue;
        }

        private void FormatDiskBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // 
            if (DiskPartOption == true)
            {
                // The same sender and event arguments are passed on, so the chosen routine sets
                // Result itself.
                DiskPartBackgroundWorker_DoWork(sender, e);
            }
            else
            {
                FormatDiskApiBackgroundWorker_DoWork(sender, e);
            }
        }

        // Using DiskPart
        private void DiskPartBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //
            bool breakTag = false;
            //
            if (sender is BackgroundWorker == false)
            {
                // A sender that is not a worker, or drives not yet set, end the job with Result
                // unset.
                return;
            }
            //
            if (SourceDrive == null)
            {
                return;
            }
            //
            if (DestinationDrive == null)
            {
                return;
            }
            //
            try
            {
                //
                UpdateStatus(0, DriveStatus.Formatting);
                DiskPartition disk = new DiskPartition();
                // Set volume name 'NORRANO'. A failed DiskPart run fails the job, as a failed
                // native format does.
                if (disk.CreatePartition(DestinationDrive.Name, "NORRANO") == false)
                {
                    throw new IOException("Unable to format drive.");
                }
                // Ready is reported at 100% only after CreatePartition has succeeded.
                UpdateStatus(100, DriveStatus.Ready);
                //
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // The failure is reported at 100 with DriveNotReady, the same pair the native path
                // uses for a failed step.
                UpdateStatus(100, DriveStatus.DriveNotReady);
                breakTag = true;
            }
            //
            if (breakTag)
            {
                e.Result = false;
                return;
            }
        }

        /// <summary>
        /// Runs two native steps in order, format and then set active, reporting each status before
        /// its call. A failing step skips every later step and ends with Result false.
        /// </summary>
        private void FormatDiskApiBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker currentBW = null;
            //
            bool breakTag = false;
            //
            currentBW = sender as BackgroundWorker;
            if (currentBW == null)
            {
                return;
            }
            //
            if (SourceDrive == null)
            {
                return;
            }
            //
            if (DestinationDrive == null)
            {
                return;
            }
            //
            // Format starting 0%
            //

            try
            {
                //
                // Call sysapi
                // Format
                //
                UpdateStatus(0, DriveStatus.Formatting);
                // FormatDrive blocks until the native call returns, so a cancel is only noticed
                // after it.
                FormatDrive(DestinationDrive.Name);
                //
                if (currentBW.CancellationPending == true)
                {
                    // A cancel after formatting skips the set-active step.
                    return;
                }
                //
            }
            catch (Exception ex)
            {
                //
                // Tell main thread operation is completed.
                Console.WriteLine(ex);
                UpdateStatus(100, DriveStatus.DriveNotReady);
                breakTag = true;
                //

            }
            //
            if (breakTag)
            {
                e.Result = false;
                //
                return;
            }

            // Set active partition.
            try
            {
                // The set-active step is announced at 25 percent with the SetActivePartition
                // status.
                UpdateStatus(25, DriveStatus.SetActivePartition);
                //
                // Call sysapi
                // Set asctive partition.
                //
                SetActivePartition(DestinationDrive.Name);
                //
                if (currentBW.CancellationPending == true)
                {
                    return;
                }
                //
            }
            catch (Exception ex)
            {
                //
                // Tell main thread operation is completed.
                Console.WriteLine(ex);
                UpdateStatus(100, DriveStatus.DriveNotReady);
                breakTag = true;

            }
            //
            if (breakTag)
            {
                e.Result = false;
                //
                return;
            }


        }

        private void FormatDiskBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Unlike the copy worker's version, there is no IsBusy check and no catch, so an exception
        /// from ReportProgress reaches the calling step.
        /// </summary>
        private void UpdateStatus(int percentProgress, DriveStatus currentStatus)
        {
            ReportProgress(percentProgress, currentStatus);
            Status = currentStatus;
        }

        // Format partition with sys api
        private void FormatDrive(string rootPath)
        {
            // 
            int returnCode = 0;
            //
            returnCode = NativeMethods.FormatDrive(rootPath);
            // Any non-zero code from the native routine counts as failure and is carried in the
            // IOException message.
            if (returnCode != 0)
            {
                throw new IOException(
                           string.Format(CultureInfo.InvariantCulture, "Unable to format drive.  Return code {0}.", returnCode));
            }
        }

        // Set active partition with sys api
        private void SetActivePartition(string rootPath)
        {

            // Set the formatted volume to active.
            int returnCode = NativeMethods.SetActivePartition(rootPath);
            // As with formatting, a non-zero native code becomes an IOException that holds the
            // code.
            if (returnCode != 0)
            {
                throw new IOException(
                      string.Format(CultureInfo.InvariantCulture, "Unable to set active partition. Return code {0}.", returnCode));
            }
        }

        // To set install Bootloader on Active Partition.
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        private void InstallBootloader(string sourceRootPath, string destinationRootPath)
        {
            // Relative process path
            string startPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // boot-sector helper
            FileInfo bootSectHelper = new FileInfo(Path.Combine(startPath, "bootsect.exe"));
            // bootsect.exe is looked up first next to the running assembly, then in the source
            // root, and last in the source's boot folder.
            if (!bootSectHelper.Exists)
            {
                bootSectHelper = new FileInfo(Path.Combine(sourceRootPath, "bootsect.exe"));
            }

            FileInfo bootSecTemp = null;
            if (!bootSectHelper.Exists)
            {
                //
                bootSectHelper = new FileInfo(Path.Combine(sourceRootPath, @"boot\bootsect.exe"));
                //
                string bootSectTempPath = Path.Combine(startPath, "bootsect.exe");
                // The copy from the boot folder goes into the application folder and is kept in
                // bootSecTemp, so the finally block can delete it after the run.
                bootSectHelper.CopyTo(bootSectTempPath, true);
                bootSectHelper = bootSecTemp = new FileInfo(bootSectTempPath);
            }

            if (!bootSectHelper.Exists)
            {
                return;
            }

            // Start process helper
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(bootSectHelper.Name,
                string.Format(CultureInfo.InvariantCulture, "/nt60 {0} /force /mbr", destinationRootPath.Substring(0, 2)))
            {
                // Substring(0, 2) keeps the drive letter and colon, so a root of E:\ gives the
                // arguments /nt60 E: /force /mbr; a root shorter than two characters makes
                // Substring throw before the process starts. The helper runs hidden, without the
                // shell, from the folder that holds it.
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = bootSectHelper.Directory.FullName
            };

            // To support UAC, when the Vista or later versions.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                psi.Verb = "runas";
            }

            int returnValue;
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process { StartInfo = psi };
                process.Start();
                // Waits without a timeout for the helper to exit before reading its exit code.
                process.WaitForExit();
                //
                returnValue = process.ExitCode;
            }
            catch (Exception ex)
            {
                // A start failure is wrapped, so callers see an InvalidOperationException with the
                // original error as the inner exception.
                throw new InvalidOperationException("Bootloader process could not be run.", ex);
            }
            finally
            {
                if (bootSecTemp != null &&
                    bootSecTemp.Exists)
                {
                    // The temporary copy is removed whether or not the run succeeded.
                    bootSecTemp.Delete();
                }
            }

            if (returnValue != 0)
            {
                // A non-zero exit code from the helper is reported as a failure that carries the
                // code.
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "Bootloader could not be installed.  Return code {0}.", returnValue));
            }
        }

        #endregion

        // > Native Methods <
        #region NativeMethods
        private static class NativeMethods
        {
            /// <summary>
            /// Both entry points take the drive string marshalled as UTF-16 and return an int,
            /// which the wrappers above treat as success only when it is 0.
            /// </summary>
            [DllImport("IoWrapper.dll", CharSet = CharSet.Auto)]
            public static extern int SetActivePartition([In][MarshalAs(UnmanagedType.LPWStr)] string drive);

            [DllImport("IoWrapper.dll", CharSet = CharSet.Auto)]
            public static extern int FormatDrive([In][MarshalAs(UnmanagedType.LPWStr)] string drive);
        }
        #endregion
    }
    #endregion
}
