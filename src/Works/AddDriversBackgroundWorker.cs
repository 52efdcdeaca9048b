/*
 * Runs a Windows image update on a background thread. The argument passed to RunWorkerAsync must
 * be an AddDriverConfig. The worker picks an image-management object from the OS version and reads
 * the editions in the image file. It then mounts each install edition in turn, adds the drivers
 * for that edition's architecture, and in package mode also adds packages and can copy files back
 * out. Finally it unmounts, committing or discarding the changes. DoWork sends the run to one of
 * two nearly identical methods, based on AddPackageOption. Progress goes through ReportProgress
 * with a DriveStatus as user state. Status, FailedStatus, ImageIndex and DismImageInfos are
 * rewritten during each run, and e.Result is true only when FailedStatus is still Ready at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Norrano.Dism;

namespace WindowsImageTool.Works
{
    /// <summary>
    /// Holds the settings for one run, passed as the DoWork argument. The X64 lists are used for
    /// AMD64 editions and the X86 lists for editions of any other architecture.
    /// </summary>
    class AddDriverConfig
    {
        /// <summary>
        /// Every member starts empty rather than null, so the Count checks in the run methods work
        /// on a fresh instance. Assigning null to a list through its setter would make those checks
        /// throw.
        /// </summary>
        public AddDriverConfig()
        {
            ImageFilePath = string.Empty;
            MountDir = string.Empty;

            DriverPathX86 = new List<string>();
            DriverPathX64 = new List<string>();

            HotfixPathX86 = new List<string>();
            HotfixPathX64 = new List<string>();
        }

        public string ImageFilePath { get; set; }
        public string MountDir { get; set; }

        public List<string> DriverPathX86 { get; set; }
        public List<string> DriverPathX64 { get; set; }

        public List<string> HotfixPathX86 { get; set; }
        public List<string> HotfixPathX64 { get; set; }
    }

    /// <summary>
    /// Holds per-run state that a caller can read after or during a run. The options must be set
    /// before RunWorkerAsync, because DoWork reads AddPackageOption once, at its start.
    /// </summary>
    class AddDriversBackgroundWorker : BackgroundWorker
    {
        public AddDriversBackgroundWorker()
        {
            // Before any run, Status is NoDevices and FailedStatus is Ready. Each run resets both
            // at its start.
            Status = DriveStatus.NoDevices;
            FailedStatus = DriveStatus.Ready;

            DismImageInfos = new List<GbtDismImageInfo>();

            this.ImageIndex = 0;
            this.AddPackageOption = false;
            this.CopyUpdatedFilesOption = false;

            // WorkerReportsProgress must stay true, or the ReportProgress call in UpdateStatus
            // throws InvalidOperationException.
            WorkerSupportsCancellation = true;
            WorkerReportsProgress = true;

            // The single DoWork handler is a dispatcher that picks the driver-only or the
            // driver-and-package run.
            this.DoWork +=
                new DoWorkEventHandler(this.AddGenericFilesBackgroundWorker_DoWork);

            this.AddPackageOption = false;

            this.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(this.AddDriversBackgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Status is the last DriveStatus passed to UpdateStatus. FailedStatus is AddDriverFailed
        /// or AddPackageFailed once a step has failed, and Ready otherwise.
        /// </summary>
        public DriveStatus Status { get; set; }
        public DriveStatus FailedStatus { get; set; }
        /// <summary>
        /// DismImageInfos is the edition list of the latest run, assigned only after every edition
        /// passed validation. ImageIndex is the index of the edition being processed, or 0 before
        /// the first edition is reached.
        /// </summary>
        public List<GbtDismImageInfo> DismImageInfos { get; set; }
        public int ImageIndex { get; set; }

        public bool AddPackageOption { get; set; }
        public bool CopyUpdatedFilesOption { get; set; }

        /// <summary>
        /// Returns the drive whose Name exactly equals path, or null when there is none. DriveInfo
        /// names carry a trailing separator, so "C:\" matches but "C:" does not. The == comparison
        /// is case-sensitive.
        /// </summary>
        protected DriveInfo RetrieveDriveInfo(string path)
        {
            DriveInfo result = null;

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.Name == path)
                {
                    result = drive;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the implementation by OS version: 6.1 gives ImageManagementCommand, while 6.2, 6.3
        /// and any 10.x give ImageManagementCommandEx. For example, version 6.3 takes the inner
        /// case 3. Any other version, or an exception from a constructor, leaves the output null,
        /// and callers treat null as "cannot run".
        /// </summary>
        private void InitImageManagementObject(string imageFilePath, out ImageManagementBase pNewImageManager)
        {
            pNewImageManager = null;

            try
            {
                int osMajorVersion = Environment.OSVersion.Version.Major;

                switch (osMajorVersion)
                {
                    case 6:
                        int osMinorVersion = Environment.OSVersion.Version.Minor;
                        switch (osMinorVersion)
                        {
                            case 1:
                                pNewImageManager = new ImageManagementCommand(imageFilePath);
                                break;
                            case 2:
                            case 3:
                                pNewImageManager = new ImageManagementCommandEx(imageFilePath);
                                break;
                            default:
                                pNewImageManager = null;
                                break;
                        }
                        break;
                    case 10:
                        pNewImageManager = new ImageManagementCommandEx(imageFilePath);
                        break;
                    default:
                        pNewImageManager = null;
                        break;
                }
            }
            catch
            {
                pNewImageManager = null;
            }
        }

        /// <summary>
        /// Copies the files in the top level of the mounted image's sources folder into the folder
        /// that holds the image file, overwriting files of the same name. For example, an image at
        /// D:\iso\install.wim mounted at C:\mnt copies C:\mnt\sources\* to D:\iso\. It returns
        /// false for bad paths, a missing folder or an exception, and true when the copy finished
        /// or there was nothing to copy.
        /// </summary>
        private bool CopyUpdateFiles(string path2MountDirectory, string path2ImageFile, int imageIndex, bool bToday)
        {
            bool bResult = false;

            string pathOfUpdated = string.Empty;
            string targetDirectory = string.Empty;
            string filename = string.Empty;
            string copiedFilePath = string.Empty;

            // An empty or whitespace mount path, or an empty image path, fails without touching
            // the disk.
            if (string.IsNullOrEmpty(path2MountDirectory) || string.IsNullOrWhiteSpace(path2MountDirectory))
            {
                return bResult;
            }

            if (string.IsNullOrEmpty(path2ImageFile) || string.IsNullOrWhiteSpace(path2ImageFile))
            {
                return bResult;
            }

            if (!File.Exists(path2ImageFile))
            {
                return bResult;
            }

            // Only edition index 2 copies anything. For every other index the method reports
            // success with no work done.
            if (imageIndex != 2)
            {
                bResult = true;
                return bResult;
            }

            try
            {
                pathOfUpdated = Path.Combine(path2MountDirectory, "sources");

                if (!Directory.Exists(pathOfUpdated))
                {
                    return bResult;
                }

                FileInfo finfo = new FileInfo(path2ImageFile);
                targetDirectory = finfo.Directory.FullName;

                if (!Directory.Exists(targetDirectory))
                {
                    return bResult;
                }

                // Directory.GetFiles without a search option lists only the top level, so files in
                // subfolders of sources are not copied.
                string[] mountedFiles = Directory.GetFiles(pathOfUpdated);
                if (mountedFiles.Count() == 0)
                {
                    bResult = true;
                    return bResult;
                }

                DateTime dtmFile;

                List<string> pathOfFilesUpdated = new List<string>();

                // Today's date is read once, so every file is compared against the same day even
                // if the loop crosses midnight.
                DateTime dtmToday = DateTime.Now;

                foreach (string file in mountedFiles)
                {
                    dtmFile = File.GetCreationTime(file);

                    // With bToday set, only files whose local creation date is today are copied.
                    // For example, a file created yesterday at 23:59 is skipped.
                    if (bToday)
                    {
                        if (!(dtmFile.Date.Equals(dtmToday.Date)))
                        {
                            continue;
                        }
                    }

                    pathOfFilesUpdated.Add(file);
                }

                if (pathOfFilesUpdated.Count == 0)
                {
                    bResult = true;
                    return bResult;
                }

                // If a copy throws part-way, the files copied before it stay in place and the
                // method returns false.
                foreach (string file in pathOfFilesUpdated)
                {
                    filename = Path.GetFileName(file);
                    copiedFilePath = Path.Combine(targetDirectory, filename);

                    File.Copy(file, copiedFilePath, true);
                }

                bResult = true;
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Chooses the run from AddPackageOption. When it is false, only drivers are added and
        /// CopyUpdatedFilesOption has no effect.
        /// </summary>
        private void AddGenericFilesBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!AddPackageOption)
            {
                AddDriversBackgroundWorker_DoWork(sender, e);
                return;
            }

            AddDriversAndPackagesBackgroundWorker_DoWork(sender, e);
        }

        /// <summary>
        /// Driver-only run. It validates the config, reads and checks the editions, then mounts,
        /// adds drivers and unmounts each install edition in order, stopping at the first failure
        /// or on cancellation.
        /// </summary>
        private void AddDriversBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool bResult = false;

            bool bCatchError = false;
            bool bNoProperImage = false;
            bool bMountedAndAdded = false;

            BackgroundWorker pWorker = null;
            ImageManagementBase image = null;

            List<GbtDismImageInfo> imageInfos = null;
            AddDriverConfig pConfig = null;

            // Clearing also empties the list that the previous run published, so a caller still
            // holding that list sees it emptied.
            if (DismImageInfos.Count > 0)
            {
                DismImageInfos.Clear();
            }

            this.ImageIndex = 0;
            Status = DriveStatus.NoDevices;
            // A run counts as failed until its editions are reached, so a run rejected early does
            // not report Ready.
            FailedStatus = DriveStatus.AddDriverFailed;

            // Every early return below leaves e.Result false.
            e.Result = false;
            e.Cancel = false;

            pWorker = sender as BackgroundWorker;
            if (pWorker == null)
            {
                return;
            }

            // The argument must be a non-null AddDriverConfig, because the checks below
            // dereference it directly.
            pConfig = e.Argument as AddDriverConfig;

            // Check Something
            {
                if (string.IsNullOrEmpty(pConfig.ImageFilePath) || string.IsNullOrWhiteSpace(pConfig.ImageFilePath))
                {
                    return;
                }

                if (!File.Exists(pConfig.ImageFilePath))
                {
                    return;
                }

                // At least one driver list must be non-empty. An edition whose own architecture
                // list is empty is still passed to AddDriver.
                if ((pConfig.DriverPathX86.Count == 0) &&
                    (pConfig.DriverPathX64.Count == 0))
                {
                    return;
                }
            }

            // A null image means the OS version is not one of those handled in
            // InitImageManagementObject.
            InitImageManagementObject(pConfig.ImageFilePath, out image);
            if (image == null)
            {
                return;
            }

            // Cancellation is honoured only at these checkpoints and after each edition has been
            // unmounted. A mount or add step that is in progress always runs to completion.
            if (pWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            if (pWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            imageInfos = new List<GbtDismImageInfo>();

            try
            {
                // An empty edition list is treated the same as an exception while reading it.
                image.GetImageInfo(ref imageInfos);

                if (imageInfos.Count == 0)
                {
                    bCatchError = true;
                }

                // One bad edition rejects the whole image before anything is mounted. An edition
                // counts as bad if its index is below 1 or its type is Unknown or Boot. For
                // example, an image holding one Boot edition returns here with Result false and
                // FailedStatus AddDriverFailed.
                foreach (GbtDismImageInfo info in imageInfos)
                {
                    if (info.ImageIndex < 1)
                    {
                        bNoProperImage = true;
                        break;
                    }

                    if ((info.ImageType == GbtDismImageType.Unknown) ||
                        (info.ImageType == GbtDismImageType.Boot))
                    {
                        bNoProperImage = true;
                        break;
                    }
                }
            }
            catch
            {
                bCatchError = true;
            }

            if (bCatchError || bNoProperImage)
            {
                return;
            }

            DismImageInfos = imageInfos;

            if (pWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            ////////////////
            // Image Index
            {
                // FailedStatus returns to Ready here, and only a failing step below changes it
                // again.
                FailedStatus = DriveStatus.Ready;
                try
                {
                    foreach (GbtDismImageInfo info in imageInfos)
                    {
                        // Only Install editions are processed, so editions of any other type are
                        // skipped without a status change.
                        if ((info.ImageIndex >= 1) &&
                            (info.ImageType == GbtDismImageType.Install))
                        {
                            this.ImageIndex = info.ImageIndex;

                            // Progress restarts for each edition: 0 for mounting, 20 for adding
                            // drivers, 40 for the driver result, 90 for unmounting and 100 for
                            // Ready. An image with three editions cycles from 0 to 100 three
                            // times.
                            UpdateStatus(0, DriveStatus.MountImage);
                            bResult = image.MountImage(pConfig.MountDir, info.ImageIndex, false);

                            if (bResult)
                            {
                                UpdateStatus(20, DriveStatus.AddDriver2Image);
                                // An AMD64 edition gets the X64 driver list, and an edition of any
                                // other architecture gets the X86 list.
                                if (info.Architecture == GbtDismProcessorArchitecture.AMD64)
                                {
                                    bResult = image.AddDriver(pConfig.MountDir, pConfig.DriverPathX64, true, true);
                                }
                                else
                                {
                                    bResult = image.AddDriver(pConfig.MountDir, pConfig.DriverPathX86, true, true);
                                }

                                if (bResult)
                                {
                                    UpdateStatus(40, DriveStatus.AddDriverComplete);
                                    bMountedAndAdded = true;
                                }
                                else
                                {
                                    UpdateStatus(40, DriveStatus.AddDriverFailed);
                                    bMountedAndAdded = false;

                                    FailedStatus = DriveStatus.AddDriverFailed;
                                }
                                // Each processed edition adds two pauses of three seconds, at
                                // least six seconds in total.
                                Thread.Sleep(3000);

                                if (bMountedAndAdded)
                                {
                                    UpdateStatus(90, DriveStatus.UnmountImage);
                                }
                                else
                                {
                                    UpdateStatus(90, DriveStatus.UnmountImage4DiscardChanged);
                                }

                                // The commit flag follows the driver result: success commits the
                                // changes and failure discards them.
                                bResult = image.UnmountImage(pConfig.MountDir, bMountedAndAdded);

                                // If the unmount fails, up to two more tries follow, each preceded
                                // by Cleanup. The first retry commits and the second discards. For
                                // example, if the first two unmounts fail, the third tries with
                                // commit false.
                                if (!bResult)
                                {
                                    for (int i = 0; i < 2; i++)
                                    {
                                        bool bCommit = true;
                                        if (i == 1)
                                        {
                                            bCommit = false;
                                        }

                                        image.Cleanup();
                                        bResult = image.UnmountImage(pConfig.MountDir, bCommit);

                                        if (bResult)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // Ready is reported whether or not any unmount attempt succeeded,
                                // and the unmount result does not change FailedStatus or e.Result.
                                UpdateStatus(100, DriveStatus.Ready);
                                Thread.Sleep(3000);

                                // Cancellation is checked only after the edition is unmounted, so
                                // cancelling does not stop the loop while an edition is still
                                // mounted.
                                if (pWorker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    break;
                                }

                                // A driver failure stops the loop, so later editions are not
                                // touched.
                                if (!bMountedAndAdded)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // An edition that cannot be mounted fails the run, and later
                                // editions are not tried.
                                FailedStatus = DriveStatus.AddDriverFailed;
                                break;
                            }
                        }
                    }

                    // FailedStatus is set back to Ready before the editions. The result is true
                    // only if no edition in this run reported a failure.
                    if (FailedStatus == DriveStatus.Ready)
                    {
                        e.Result = true;
                    }
                    else
                    {
                        e.Result = false;
                    }
                }
                catch
                {
                    // On an exception, Cleanup runs without an unmount and e.Result keeps the
                    // false it was given at the start. If Cleanup itself throws, BackgroundWorker
                    // reports that exception in RunWorkerCompleted as Error.
                    FailedStatus = DriveStatus.AddDriverFailed;
                    image.Cleanup();
                }
            }
            ////////////////
        }

        /// <summary>
        /// Driver-and-package run. It follows the driver-only run, adds a package step at 60 and 80
        /// percent after a successful driver step, and can copy updated files out before
        /// unmounting.
        /// </summary>
        private void AddDriversAndPackagesBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool bResult = false;

            bool bCatchError = false;
            bool bNoProperImage = false;
            bool bMountedAndAdded = false;

            BackgroundWorker pWorker = null;
            ImageManagementBase image = null;

            List<GbtDismImageInfo> imageInfos = null;
            AddDriverConfig pConfig = null;

            if (DismImageInfos.Count > 0)
            {
                DismImageInfos.Clear();
            }

            this.ImageIndex = 0;
            Status = DriveStatus.NoDevices;
            // A run counts as failed until its editions are reached, so a run rejected early does
            // not report Ready.
            FailedStatus = DriveStatus.AddDriverFailed;

            e.Result = false;
            e.Cancel = false;

            pWorker = sender as BackgroundWorker;
            if (pWorker == null)
            {
                return;
            }

            pConfig = e.Argument as AddDriverConfig;

            // Check Something
            {
                if (string.IsNullOrEmpty(pConfig.ImageFilePath) || string.IsNullOrWhiteSpace(pConfig.ImageFilePath))
                {
                    return;
                }

                if (!File.Exists(pConfig.ImageFilePath))
                {
                    return;
                }

                // Any one of the four lists is enough to start. A run with only package lists
                // still calls AddDriver with an empty driver list, and that driver step must
                // succeed before packages are added.
                if ((pConfig.DriverPathX86.Count == 0) &&
                    (pConfig.DriverPathX64.Count == 0) &&
                    (pConfig.HotfixPathX86.Count == 0) &&
                    (pConfig.HotfixPathX64.Count == 0))
                {
                    return;
                }
            }

            InitImageManagementObject(pConfig.ImageFilePath, out image);
            if (image == null)
            {
                return;
            }

            if (pWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            if (pWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            imageInfos = new List<GbtDismImageInfo>();

            try
            {
                image.GetImageInfo(ref imageInfos);

                if (imageInfos.Count == 0)
                {
                    bCatchError = true;
                }

                foreach (GbtDismImageInfo info in imageInfos)
                {
                    if (info.ImageIndex < 1)
                    {
                        bNoProperImage = true;
                        break;
                    }

                    if ((info.ImageType == GbtDismImageType.Unknown) ||
                        (info.ImageType == GbtDismImageType.Boot))
                    {
                        bNoProperImage = true;
                        break;
                    }
                }
            }
            catch
            {
                bCatchError = true;
            }

            if (bCatchError || bNoProperImage)
            {
                return;
            }

            DismImageInfos = imageInfos;

            if (pWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            ////////////////
            // Image Index
            {
                FailedStatus = DriveStatus.Ready;
                try
                {
                    foreach (GbtDismImageInfo info in imageInfos)
                    {
                        if ((info.ImageIndex >= 1) &&
                            (info.ImageType == GbtDismImageType.Install))
                        {
                            this.ImageIndex = info.ImageIndex;

                            UpdateStatus(0, DriveStatus.MountImage);
                            // The mount, driver and unmount steps here behave as in the
                            // driver-only run.
                            bResult = image.MountImage(pConfig.MountDir, info.ImageIndex, false);

                            if (bResult)
                            {
                                UpdateStatus(20, DriveStatus.AddDriver2Image);
                                if (info.Architecture == GbtDismProcessorArchitecture.AMD64)
                                {
                                    bResult = image.AddDriver(pConfig.MountDir, pConfig.DriverPathX64, true, true);
                                }
                                else
                                {
                                    bResult = image.AddDriver(pConfig.MountDir, pConfig.DriverPathX86, true, true);
                                }

                                if (bResult)
                                {
                                    UpdateStatus(40, DriveStatus.AddDriverComplete);
                                    bMountedAndAdded = true;
                                }
                                else
                                {
                                    UpdateStatus(40, DriveStatus.AddDriverFailed);
                                    bMountedAndAdded = false;
                                
                                    FailedStatus = DriveStatus.AddDriverFailed;
                                }
                                // The pause and the package step are skipped when the driver step
                                // failed, so bMountedAndAdded stays false and the changes are
                                // discarded.
                                Thread.Sleep(3000);

                                if (bMountedAndAdded)
                                {
                                    UpdateStatus(60, DriveStatus.AddPackage2Image);
                                    // Architecture picks the package list the same way it picks
                                    // the driver list: X64 for AMD64 and X86 for anything else.
                                    if (info.Architecture == GbtDismProcessorArchitecture.AMD64)
                                    {
                                        bResult = image.AddPackage(pConfig.MountDir, pConfig.HotfixPathX64, true, false);
                                    }
                                    else
                                    {
                                        bResult = image.AddPackage(pConfig.MountDir, pConfig.HotfixPathX86, true, false);
                                    }

                                    if (bResult)
                                    {
                                        UpdateStatus(80, DriveStatus.AddPackageComplete);
                                        bMountedAndAdded = true;
                                    }
                                    else
                                    {
                                        UpdateStatus(80, DriveStatus.AddPackageFailed);
                                        bMountedAndAdded = false;

                                        // A package failure marks the run failed, discards this
                                        // edition's changes and stops the loop, just as a driver
                                        // failure does.
                                        FailedStatus = DriveStatus.AddPackageFailed;
                                    }
                                    Thread.Sleep(3000);
                                }

                                // The copy runs while the edition is still mounted, because it
                                // reads the mount folder. It runs only when both steps succeeded,
                                // copies anything only for edition index 2, and its result is
                                // ignored.
                                if (CopyUpdatedFilesOption & bMountedAndAdded)
                                {
                                    CopyUpdateFiles(pConfig.MountDir, pConfig.ImageFilePath, info.ImageIndex, true);
                                }

                                if (bMountedAndAdded)
                                {
                                    UpdateStatus(90, DriveStatus.UnmountImage);
                                }
                                else
                                {
                                    UpdateStatus(90, DriveStatus.UnmountImage4DiscardChanged);
                                }

                                // As in the driver-only run, a failed unmount gets two more tries
                                // after Cleanup, committing first and then discarding.
                                bResult = image.UnmountImage(pConfig.MountDir, bMountedAndAdded);
                                
                                if (!bResult)
                                {
                                    for (int i = 0; i < 2; i++)
                                    {
                                        bool bCommit = true;
                                        if (i == 1)
                                        {
                                            bCommit = false;
                                        }

                                        image.Cleanup();
                                        bResult = image.UnmountImage(pConfig.MountDir, bCommit);

                                        if (bResult)
                                        {
                                            break;
                                        }
                                    }
                                }
                                
                                UpdateStatus(100, DriveStatus.Ready);
                                Thread.Sleep(3000);

                                if (pWorker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    break;
                                }

                                // A failure in either step ends the loop after this edition has
                                // been unmounted.
                                if (!bMountedAndAdded)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // An edition that cannot be mounted fails the run, and later
                                // editions are not tried.
                                FailedStatus = DriveStatus.AddDriverFailed;
                                break;
                            }
                        }
                    }

                    // FailedStatus is set back to Ready before the editions. The result is true
                    // only if no driver or package step failed.
                    if (FailedStatus == DriveStatus.Ready)
                    {
                        e.Result = true;
                    }
                    else
                    {
                        e.Result = false;
                    }
                }
                catch
                {
                    // An exception is always recorded as AddDriverFailed, even if it was thrown
                    // during the package step.
                    FailedStatus = DriveStatus.AddDriverFailed;
                    image.Cleanup();
                }
            }
            ////////////////
        }

        private void AddDriversBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// Subscribed in the constructor but does nothing. Results reach other subscribers through
        /// e.Result and the public properties.
        /// </summary>
        private void AddDriversBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Raises ProgressChanged with the status as UserState, then writes Status. A
        /// ProgressChanged handler should read the status from UserState, because Status is written
        /// afterwards and from the worker thread.
        /// </summary>
        private void UpdateStatus(int percentProgress, DriveStatus currentStatus)
        {
            ReportProgress(percentProgress, currentStatus);
            Status = currentStatus;
        }
    }
}
