/*
 * Runs the DISM-backed stages against real .wim files from WindowsHost.MakeWim, whose trailing
 * arguments give one edition each. CleanupWimBackgroundWorker is checked against the shared mount
 * folders of GigabyteRootMountDirectory. AddDriversBackgroundWorker runs through
 * WindowsHost.RunStage with a config from NewConfig, and each edition's contents are then searched
 * through WindowsHost.ImageFiles. The last two tests call ImageManagementCommand and
 * ImageManagementCommandEx directly to check listing, mounting and the empty result of a failed
 * DISM call.
 */
using System.Collections.Generic;
using System.IO;
using Norrano.Dism;
using WindowsImageTool.Works;
using Xunit;

namespace WindowsImageTool.Tests
{
    /// <summary>
    /// The stages that service the stick's images through DISM: cleanup and drivers / packages.
    /// </summary>
    public class ImageStageTests
    {
        /// <summary>
        /// Prefixes of file paths inside an edition, in the forward-slash form used when searching
        /// ImageFiles' output.
        /// </summary>
        private const string DriverStore = "/Windows/System32/DriverStore/FileRepository/";
        private const string Packages = "/Windows/servicing/Packages/";

        [Fact]
        public void CleanupUnmountsAndEmptiesTheMountFolders()
        {
            string stick = WindowsHost.NewFolder();
            string bootWim = WindowsHost.MakeWim(Path.Combine(stick, "boot.wim"), "9");
            // The instance is shared, so these mount folders are the stages' own and must end up
            // empty.
            GigabyteRootMountDirectory directory = GigabyteRootMountDirectory.Instance;
            Directory.CreateDirectory(directory.MountPath4BootWim);
            Directory.CreateDirectory(directory.MountPath4InstallWim);
            // Leaves boot.wim mounted read/write so the cleanup has a live mount to undo.
            Assert.True(new ImageManagementCommandEx(bootWim).MountImage(directory.MountPath4BootWim, 1, false));
            // A stray file in the other mount folder must be removed as well.
            WindowsHost.WriteFile(directory.MountPath4InstallWim, "stray.txt");
            CleanupWimBackgroundWorker cleanup = new CleanupWimBackgroundWorker();

            // IsCleanup is false while a mount or a stray file remains, and true afterwards.
            Assert.False(cleanup.IsCleanup());
            Assert.True((bool)WindowsHost.RunStage(cleanup, null, new List<DriveStatus>()).Result);

            Assert.Empty(Directory.GetFileSystemEntries(directory.MountPath4BootWim));
            Assert.Empty(Directory.GetFileSystemEntries(directory.MountPath4InstallWim));
            Assert.False(cleanup.IsAnyMountedWin());
            Assert.True(cleanup.IsCleanup());
            // Delete reports success on each mount folder once it is empty.
            Assert.True(directory.Delete(directory.MountPath4BootWim) && directory.Delete(directory.MountPath4InstallWim));
            Directory.Delete(stick, true);
        }

        [Fact]
        public void DriversGoIntoEveryEditionByItsArchitecture()
        {
            string folder = WindowsHost.NewFolder();
            AddDriverConfig config = NewConfig(folder);
            AddDriversBackgroundWorker worker = new AddDriversBackgroundWorker();

            Assert.True((bool)WindowsHost.RunStage(worker, config, new List<DriveStatus>()).Result);

            // ImageIndex is left at the last edition processed.
            Assert.Equal(2, worker.ImageIndex);
            // Edition 1 gets only the x64 driver and edition 2 only the x86 one, each matched to
            // the edition's architecture.
            Assert.Contains(DriverStore + "x64/usb3.inf", WindowsHost.ImageFiles(config.ImageFilePath, 1));
            Assert.DoesNotContain(DriverStore + "x86/", WindowsHost.ImageFiles(config.ImageFilePath, 1));
            Assert.Contains(DriverStore + "x86/usb3.inf", WindowsHost.ImageFiles(config.ImageFilePath, 2));
            Assert.DoesNotContain(DriverStore + "x64/", WindowsHost.ImageFiles(config.ImageFilePath, 2));
            // Every edition is unmounted, which leaves the mount folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(config.MountDir));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MissingDriverFolderOrBusyMountFailsTheRun()
        {
            string folder = WindowsHost.NewFolder();
            AddDriverConfig config = NewConfig(folder);
            // Points the x64 driver path at a folder that does not exist, so the first edition
            // fails.
            config.DriverPathX64[0] = Path.Combine(folder, "missing");
            AddDriversBackgroundWorker worker = new AddDriversBackgroundWorker();
            List<DriveStatus> statuses = new List<DriveStatus>();

            Assert.False((bool)WindowsHost.RunStage(worker, config, statuses).Result);

            Assert.Equal(DriveStatus.AddDriverFailed, worker.FailedStatus);
            // The run stops at edition 1; MountImage is reported once, so edition 2 is never
            // mounted.
            Assert.Equal(1, worker.ImageIndex);
            Assert.Single(statuses, DriveStatus.MountImage);
            // The failed edition is unmounted with its changes discarded, which is why no
            // /Windows/ files remain in it.
            Assert.Contains(DriveStatus.UnmountImage4DiscardChanged, statuses);
            Assert.DoesNotContain("/Windows/", WindowsHost.ImageFiles(config.ImageFilePath, 1));
            // Nothing is left mounted afterwards.
            Assert.False(new CleanupWimBackgroundWorker().IsAnyMountedWin());

            // The same worker run again starts clean; an edition that cannot be mounted fails it.
            config.DriverPathX64[0] = Path.Combine(folder, "x64");
            // The same worker succeeds when run again, so the failure from the previous run does
            // not carry over.
            Assert.True((bool)WindowsHost.RunStage(worker, config, new List<DriveStatus>()).Result);
            // A file left in the mount folder makes the mount fail, which fails the run with
            // AddDriverFailed.
            WindowsHost.WriteFile(config.MountDir, "busy.txt");
            Assert.False((bool)WindowsHost.RunStage(worker, config, new List<DriveStatus>()).Result);
            Assert.Equal(DriveStatus.AddDriverFailed, worker.FailedStatus);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PackagesFollowTheDriversWhenAsked()
        {
            string folder = WindowsHost.NewFolder();
            AddDriverConfig config = NewConfig(folder);
            config.HotfixPathX86.Add(Path.GetDirectoryName(WindowsHost.WriteFile(folder, Path.Combine("hotfix86", "kb.cab"))));
            config.HotfixPathX64.Add(Path.GetDirectoryName(WindowsHost.WriteFile(folder, Path.Combine("hotfix64", "kb.cab"))));
            AddDriversBackgroundWorker worker = new AddDriversBackgroundWorker();
            // With AddPackageOption set, packages are added along with the drivers.
            worker.AddPackageOption = true;

            Assert.True((bool)WindowsHost.RunStage(worker, config, new List<DriveStatus>()).Result);

            string edition1 = WindowsHost.ImageFiles(config.ImageFilePath, 1);
            Assert.Contains(DriverStore + "x64/usb3.inf", edition1);
            // Each edition gets the package for its own architecture, stored under
            // servicing/Packages by its folder name.
            Assert.Contains(Packages + "hotfix64/kb.cab", edition1);
            Assert.Contains(Packages + "hotfix86/kb.cab", WindowsHost.ImageFiles(config.ImageFilePath, 2));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Windows7DismListsMountsAndUnmounts()
        {
            string folder = WindowsHost.NewFolder();
            string wim = WindowsHost.MakeWim(Path.Combine(folder, "install.wim"), "9", "0");
            string mountDir = Path.Combine(folder, "mount");
            Directory.CreateDirectory(mountDir);
            ImageManagementCommand dism = new ImageManagementCommand(wim);
            List<GbtDismImageInfo> images = new List<GbtDismImageInfo>();
            List<MountedWimInfo> mounted = new List<MountedWimInfo>();

            dism.GetImageInfo(ref images);
            // The Windows 7 switch set lists both editions in index order.
            Assert.Equal(new[] { 1, 2 }, images.ConvertAll(i => i.ImageIndex).ToArray());
            Assert.Equal(GbtDismProcessorArchitecture.AMD64, images[0].Architecture);
            Assert.Equal(GbtDismProcessorArchitecture.x86, images[1].Architecture);
            // Every listed edition is typed Install, since each one has an architecture.
            Assert.True(images.TrueForAll(i => i.ImageType == GbtDismImageType.Install));

            // Mounted read-only, so the listing below reports MountedReadOrWrite false and Status
            // true.
            Assert.True(dism.MountImage(mountDir, 2, true));
            dism.GetMountedWimInfo(ref mounted);
            MountedWimInfo mount = Assert.Single(mounted);
            Assert.Equal(mountDir, mount.MountDir);
            Assert.Equal(2, mount.ImageIndex);
            Assert.False(mount.MountedReadOrWrite);
            Assert.True(mount.Status);
            // A file from the edition shows up in the mount folder.
            Assert.True(File.Exists(Path.Combine(mountDir, "edition.txt")));

            // Mounting another edition into the occupied folder fails.
            Assert.False(dism.MountImage(mountDir, 1, false));
            // Unmounting with discard succeeds and leaves no mounts listed.
            Assert.True(dism.UnmountImage(mountDir, false));
            dism.GetMountedWimInfo(ref mounted);
            Assert.Empty(mounted);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ImageWithoutArchitectureIsUnknownAndFailingDismListsNothing()
        {
            string folder = WindowsHost.NewFolder();
            List<GbtDismImageInfo> images = new List<GbtDismImageInfo>();

            // An edition made without an architecture is listed as Unknown.
            new ImageManagementCommandEx(WindowsHost.MakeWim(Path.Combine(folder, "plain.wim"), new string[] { null })).GetImageInfo(ref images);
            Assert.Equal(GbtDismImageType.Unknown, Assert.Single(images).ImageType);

            // A missing image file makes DISM fail, and the list that held one entry ends empty.
            new ImageManagementCommandEx(Path.Combine(folder, "missing.wim")).GetImageInfo(ref images);
            Assert.Empty(images);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// install.wim with an x64 and an x86 edition, a driver folder for each, as MainWindow's
        /// RetrieveDriveConfig builds it.
        /// </summary>
        private static AddDriverConfig NewConfig(string folder)
        {
            AddDriverConfig config = new AddDriverConfig();
            // Edition 1 is x64 and edition 2 is x86, matching the driver folders below.
            config.ImageFilePath = WindowsHost.MakeWim(Path.Combine(folder, "install.wim"), "9", "0");
            config.MountDir = Path.Combine(folder, "mount");
            Directory.CreateDirectory(config.MountDir);
            // Driver paths are the folders that hold usb3.inf, not the file itself.
            config.DriverPathX64.Add(Path.GetDirectoryName(WindowsHost.WriteFile(folder, Path.Combine("x64", "usb3.inf"))));
            config.DriverPathX86.Add(Path.GetDirectoryName(WindowsHost.WriteFile(folder, Path.Combine("x86", "usb3.inf"))));
            return config;
        }
    }
}
