/*
 * Copies the whole content of one drive root to another on a BackgroundWorker thread and reports
 * progress while it runs. SetActiveDrive must be called first: it validates both roots, stores
 * their DriveInfo objects and counts their files. DoWork then copies each top-level folder in
 * parallel, followed by the files in the source root. Meanwhile a second worker, started from
 * DoWork and stopped when the copy completes, re-counts destination files every two seconds. It
 * feeds the percentage back through the dispatcher into ReportProgress with the Copying status.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using System.Security.Permissions;
//
using Microsoft.VisualBasic.FileIO;
//
using Norrano.Dism.Utilities;
using Norrano.Diagnostics;
using Norrano.Xml;
//

namespace WindowsImageTool.Works
{
    #region CopyFileBackgroundWorker
    class CopyFileBackgroundWorker : BackgroundWorker
    {
        #region Member
        //
        private BackgroundWorker m_progressStatusBackgroundWorker;
        #endregion

        #region Constructor
        public CopyFileBackgroundWorker()
        {
            //
            SourceDrive                 = null;
            DestinationDrive            = null;
            // Status starts at NoDevices and afterwards is changed only by UpdateStatus.
            Status                      = DriveStatus.NoDevices;
            SourceDriveFileCount        = 0;
            DestinationDriveFileCount   = 0;
            //
            WorkerSupportsCancellation  = true;
            // Both flags are needed because CancelAsync and ReportProgress throw on a
            // BackgroundWorker that does not allow them.
            WorkerReportsProgress       = true;
            //
            this.DoWork              += new DoWorkEventHandler(CopyFileBackgroundWorker_DoWork);
            // The completed handler stops the status worker, and it runs after every copy, whether
            // the copy finished, failed or was cancelled.
            this.RunWorkerCompleted  += new RunWorkerCompletedEventHandler(CopyFileBackgroundWorker_RunWorkerCompleted);
            //
        }
        #endregion

        #region Property
        //
        public DriveInfo SourceDrive { get; set; }
        public DriveInfo DestinationDrive { get; set; }
        public DriveStatus Status { get; set; }
        /// <summary>
        /// SourceDriveFileCount is filled by SetActiveDrive and reused by the progress calculation
        /// for as long as it is above zero.
        /// </summary>
        public int SourceDriveFileCount { get; set; }
        public int DestinationDriveFileCount { get; set; }
        //
        #endregion

        #region Method
        // Methods
        public DriveStatus SetActiveDrive(string sourceRootPath, string destinationRootPath)
        {
            // Checks run in order and the first failing one decides the result. Blank roots or
            // equal roots (compared case-insensitively) give NoDevices, a missing source folder
            // gives NoMedia and a missing destination folder gives IncompatibleDevice.
            DriveStatus returnValue = DriveStatus.NoDevices;
            int sourceFileCount = 0;
            int destinationFileCount = 0;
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
                // RetrieveDriveInfo matches the path against drive names exactly, so a root must
                // be given in the form E:\. A path that matches no drive yields null, and the size
                // check below then throws into the catch, giving NoDevices.
                SourceDrive = RetrieveDriveInfo(sourceRootPath);
                DestinationDrive = RetrieveDriveInfo(destinationRootPath);
                //
                returnValue = DriveStatus.DeviceTooSmall;
                // 4294967296 bytes is 4 GiB. A destination smaller than that, or smaller in total
                // size than the source, gives DeviceTooSmall.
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
                RetrieveFileCount(SourceDrive.Name, out sourceFileCount);
                // The counts are taken only after both size checks have passed. A counting failure
                // also lands in the catch and turns Ready into NoDevices.
                SourceDriveFileCount = sourceFileCount;
                //
                RetrieveFileCount(DestinationDrive.Name, out destinationFileCount);
                DestinationDriveFileCount = destinationFileCount;
                //
            }
            catch
            {
                returnValue = DriveStatus.NoDevices;
            }
            //
            return returnValue;
        }

        /// <summary>
        /// Public entry used by the status worker. Progress here is measured by file counts, not by
        /// used space.
        /// </summary>
        public void CalcCompletePercetage(out int pCompletePercetage)
        {
            RetrieveCompletePercetage4FileCount(out pCompletePercetage);
        }

        /// <summary>
        /// Returns null when no drive name equals the path. The string comparison is ordinal and
        /// case-sensitive, so e:\ does not match E:\.
        /// </summary>
        protected DriveInfo RetrieveDriveInfo(string path)
        {
            DriveInfo returnValue = null;
            //
            DriveInfo[] systemDrives = DriveInfo.GetDrives();
            foreach(DriveInfo currentDrive in systemDrives)
            {
                if (currentDrive.Name == path)
                {
                    returnValue = currentDrive;
                    break;
                }
            }
            //
            return returnValue;
        }

        private void CopyFileBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker currentBW = null;
            //
            string[] sourceDirs;
            string fileName;
            string destFullFile;
            //
            ParallelOptions parallelOptions;
            CancellationTokenSource cancellationTokenSource;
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
                // Without both drives from SetActiveDrive there is nothing to copy, and the worker
                // ends with Result unset and no status change.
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
                // Init progress status worker
                UpdateStatus(0, DriveStatus.Copying);
                //
                // New feature daemon.
                StartReportStatusBackgroundWorker();
                //
                sourceDirs = Directory.GetDirectories(SourceDrive.Name);
                //
                if (currentBW.CancellationPending == true)
                {
                    // A cancel requested before the folder copy begins ends the job here; the
                    // status worker already started is still stopped by the completed handler.
                    e.Cancel = true;
                    return;
                }
                //
                // The cancel parameter.
                cancellationTokenSource = new CancellationTokenSource();
                //
                // Use Parallel for increase performance
                parallelOptions = new ParallelOptions();
                parallelOptions.CancellationToken = cancellationTokenSource.Token;
                // At most one loop body runs per processor, and each body copies one whole
                // top-level folder.
                parallelOptions.MaxDegreeOfParallelism = System.Environment.ProcessorCount;
                // Once the token is cancelled, Parallel.ForEach itself throws
                // OperationCanceledException, which the outer catch turns into a cancelled job.
                Parallel.ForEach(sourceDirs, parallelOptions,
                                (sourceDir) =>
                                {
                                    // A cancel of the worker cancels the token, so no further
                                    // folder is started.
                                    if (currentBW.CancellationPending)
                                    {
                                        cancellationTokenSource.Cancel();
                                    }
                                    try
                                    {
                                        // The target folder path is built by
                                        // StringAid.CombinePaths from the source folder and the
                                        // destination root.
                                        string destNewDir = Norrano.Dism.Utilities.StringAid.CombinePaths(sourceDir, DestinationDrive.Name);
                                        //
                                        FileSystem.CopyDirectory(sourceDir, destNewDir,
                                                                 Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                                        //
                                        parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed folder is logged and the loop goes on with the
                                        // other folders; the root files are then skipped and the
                                        // worker reports the copy as failed.
                                        Console.WriteLine(ex);
                                        // CopyDirectory with AllDialogs shows the shell progress
                                        // and error dialogs, and a cancel in those dialogs throws
                                        // OperationCanceledException, which is caught here like
                                        // any other failure. breakTag is only ever set to true, so
                                        // writes from several loop bodies at once cannot disagree.
                                        breakTag = true;
                                    }
                                }
                                );
                //
            }
            catch (OperationCanceledException)
            {
                // When cancallation token check the token is on.
                e.Cancel = true;
                // A token cancel only happens after the worker itself was cancelled, so the
                // CancellationPending check below returns before Result is touched.
                breakTag = true;
            }
            catch (Exception ex)
            {
                // Other except
                Console.WriteLine(ex);
                // Errors outside the loop bodies, such as listing the source root, end the folder
                // stage as failed.
                breakTag = true;
            }
            //
            if (currentBW.CancellationPending)
            {
                e.Cancel = true;
                // Cancellation is checked before failure, so a cancelled copy ends with Cancel set
                // and Result unset, and no root files are copied.
                return;
            }
            //
            // A failed copy leaves Result false; a finished one leaves it unset.
            if (breakTag)
            {
                e.Result = false;
                return;
            }
            //
            try
            {
                //
                // Copy Root File
                //
                foreach (var fileProcess in Directory.GetFiles(SourceDrive.Name))
                {
                    //
                    if (currentBW.CancellationPending)
                    {
                        //
                        e.Cancel = true;
                        // Leaving the loop stops any further root files; the files already copied
                        // stay at the destination.
                        break;
                        //
                    }
                    fileName = Path.GetFileName(fileProcess);
                    // Root files keep their names and are placed directly in the destination root.
                    destFullFile = Path.Combine(DestinationDrive.Name, fileName);
                    // Any file of the same name already at the destination is overwritten.
                    File.Copy(fileProcess, destFullFile, true);
                }
                //
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
                // The whole loop is inside this try, so a failure on one root file also stops the
                // remaining root files.
                e.Result = false;
            }
        }

        private void CopyFileBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //each thread is complete, then backgroundworker exit.
            StopReportStatusBackgroundWorker();
        }

        /// <summary>
        /// Reports through this worker's own ProgressChanged only while it is running, then records
        /// the status. Any exception is logged as a warning instead of reaching the caller.
        /// </summary>
        private void UpdateStatus(int percentProgress, DriveStatus currentStatus)
        {
            try
            {
                //
                if (this.IsBusy)
                {
                    // The DriveStatus value travels as UserState together with the percentage.
                    ReportProgress(percentProgress, currentStatus);
                }

                //
                Status = currentStatus;
                //
            }
            catch (Exception ex)
            {
                DebugConsole.WriteLine(ex.ToString(), EventLogEntryType.Warning, true);
            }
        }

        /// <summary>
        /// Measures progress by used space instead: the destination's used bytes times 100, divided
        /// by the source's total size. Example: 3 GB used on the destination and a 12 GB source
        /// give 25. Both drives must already be set.
        /// </summary>
        public void RetrieveCompletePercetage(out int pCompletePercetage)
        {
            pCompletePercetage = 0;
            //
            long completeValue = 0;
            //
            DriveInfo from = DiskAid.GetDriveInfo(SourceDrive.Name);
            DriveInfo to = DiskAid.GetDriveInfo(DestinationDrive.Name);
            //
            completeValue = (to.TotalSize - to.TotalFreeSpace) * 100 / from.TotalSize;
            pCompletePercetage = Convert.ToInt32(completeValue);
        }

        /// <summary>
        /// The source count comes from SourceDriveFileCount when it is positive; otherwise it is
        /// counted and stored. The destination is re-counted on every call, since it grows during
        /// the copy.
        /// </summary>
        private void RetrieveCompletePercetage4FileCount(out int pCompletePercetage)
        {
            int sourceFileCount = 0;
            int destinationFileCount = 0;
            int completeValue = 0;
            //
            pCompletePercetage = 0;
            //
            // Source
            if (SourceDriveFileCount > 0)
            {
                sourceFileCount = SourceDriveFileCount;
            }
            else
            {
                RetrieveFileCount(SourceDrive.Name, out sourceFileCount);
                SourceDriveFileCount = sourceFileCount;
            }
            // Destination
            RetrieveFileCount(DestinationDrive.Name, out destinationFileCount);
            DestinationDriveFileCount = destinationFileCount;
            //
            // Calculate
            if ((destinationFileCount > 0) && (sourceFileCount > 0))
            {
                // Example: 1200 destination files over 4800 source files gives 25. A source
                // without files stays at 0.
                completeValue = destinationFileCount * 100 / sourceFileCount;
            }
            pCompletePercetage = completeValue;
            //
        }

        /// <summary>
        /// Counts the files below each top-level folder recursively, plus the files directly in the
        /// root. A folder whose listing throws adds nothing, but an error listing the root itself
        /// reaches the caller. Example: folders holding 10 and 5 files and 2 root files give 17.
        /// </summary>
        private void RetrieveFileCount(string rootPath, out int pFileCount)
        {
            pFileCount = 0;
            int secondaryFileCount = 0;
            DirectoryInfo rootDir = new DirectoryInfo(rootPath);
            //
            foreach (DirectoryInfo subDir in rootDir.GetDirectories())
            {
                try
                {
                    secondaryFileCount += subDir.GetFiles("*.*", System.IO.SearchOption.AllDirectories).Count();
                }
                catch
                { }
            }
            pFileCount = secondaryFileCount + Directory.GetFiles(rootPath).Count();
            //
        }
        #endregion

        #region Other

        // Worker daemon

        // Method
        private void StartReportStatusBackgroundWorker()
        {
            // Init object
            if (m_progressStatusBackgroundWorker == null)
            {
                // The worker is created once and reused for later copies, so the handlers are
                // attached only on the first call.
                m_progressStatusBackgroundWorker = new BackgroundWorker();
                m_progressStatusBackgroundWorker.WorkerSupportsCancellation = true;
                m_progressStatusBackgroundWorker.WorkerReportsProgress = true;
                //
                m_progressStatusBackgroundWorker.DoWork += new DoWorkEventHandler(ProgressStatusBackgroundWorker_DoWork);
                m_progressStatusBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(ProgressStatusBackgroundWorker_ProgressChanged);
            }

            //
            if (m_progressStatusBackgroundWorker.IsBusy == false)
            {
                // RunWorkerAsync throws while the worker is busy, so a status worker still running
                // from an earlier copy is kept instead of started again.
                m_progressStatusBackgroundWorker.RunWorkerAsync();
            }
            //
        }
        private void StopReportStatusBackgroundWorker()
        {
            //
            if (m_progressStatusBackgroundWorker != null)
            {
                // CancelAsync only sets CancellationPending; the status loop sees it at its next
                // check, up to two seconds later.
                m_progressStatusBackgroundWorker.CancelAsync();
            }
            //
        }

        // bg thread evnent handler
        private void ProgressStatusBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker currentBW = null;
            //
            currentBW = sender as BackgroundWorker;
            // init here;
            if (currentBW == null) return;
            // Update per 2 second.
            int percetage = 0;
            // Each pass re-counts destination files, reports the percentage and sleeps two
            // seconds, until StopReportStatusBackgroundWorker requests a cancel.
            while (currentBW.CancellationPending == false)
            {
                percetage = 0;
                CalcCompletePercetage(out percetage);
                // report to main thread
                currentBW.ReportProgress(percetage);
                // delay
                Thread.Sleep(2000);
            }
            //
        }

        /// <summary>
        /// The status worker is started from DoWork on a pool thread, so its ProgressChanged is not
        /// raised on the UI thread. The update is therefore posted to the WPF application
        /// dispatcher, and UpdateStatus then re-reports it through the copy worker with the Copying
        /// status.
        /// </summary>
        private void ProgressStatusBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            //
            // Here turns to main thread. switch to ui
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () =>
                    {
                        try
                        {
                            //
                            // Update progress status worker
                            UpdateStatus(e.ProgressPercentage, DriveStatus.Copying);
                            //
                        }
                        catch(Exception ex)
                        {
                            DebugConsole.WriteLine(ex.ToString(), EventLogEntryType.Warning, true);
                        } 
                        //
                    }));
        }

        #endregion
    }
    #endregion
}
