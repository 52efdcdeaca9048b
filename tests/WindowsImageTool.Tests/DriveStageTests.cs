/*
 * Runs the disc check, format, copy, EFI loader and boot-sector stages against volumes and folders
 * that WindowsHost provides. Stages run through WindowsHost.RunStage, which fills the given list
 * with the statuses each stage reports and returns an object whose Result the tests read as the
 * stage's outcome. Format needs DiskPart on PATH and the boot sector needs bootsect.exe in the
 * program folder; tests that change PATH or the program folder put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Norrano.SystemManagement;
using WindowsImageTool.Works;
using Xunit;

namespace WindowsImageTool.Tests
{
    /// <summary>
    /// The stages that check the disc and prepare the stick: disc check, format, copy, EFI loader
    /// and boot sector.
    /// </summary>
    public class DriveStageTests
    {
        [Fact]
        public void DiscCheckOpensBothImagesThroughDism()
        {
            string disc = WindowsHost.NewFolder();
            Directory.CreateDirectory(Path.Combine(disc, "sources"));
            // boot.wim is a real image, while install.wim below is plain text with the right name.
            WindowsHost.MakeWim(Path.Combine(disc, "sources", "boot.wim"), "9");
            WindowsHost.WriteFile(disc, Path.Combine("sources", "install.wim"), "not a WIM file");
            WindowsDiscVerification verification = new WindowsDiscVerification();

            // Both files exist, yet the check fails, because IsCorrect opens the images through
            // DISM and does not just test that they exist.
            Assert.False(verification.IsCorrect(disc));

            File.Delete(Path.Combine(disc, "sources", "install.wim"));
            WindowsHost.MakeWim(Path.Combine(disc, "sources", "install.wim"), "9", "0");
            // Once install.wim is a real two-edition image, the disc passes.
            Assert.True(verification.IsCorrect(disc));
            Directory.Delete(disc, true);
        }

        [Fact]
        public void FormatWritesTheDiskPartScriptAndRunsIt()
        {
            string source = WindowsHost.NewFolder();
            string stick = WindowsHost.MountDrive();
            try
            {
                FormatDiskBackgroundWorker format = new FormatDiskBackgroundWorker();
                List<DriveStatus> statuses = new List<DriveStatus>();

                // A new folder as the source and a mounted volume as the stick pass the drive
                // check.
                Assert.Equal(DriveStatus.Ready, format.SetActiveDrive(source, stick));
                WindowsHost.RunStage(format, null, statuses);

                Assert.Equal(new[] { DriveStatus.Formatting, DriveStatus.Ready }, statuses.ToArray());
                string script = Path.Combine(WorkingDirectory.GetCurrentDirectory(true), "diskpart.txt");
                // The script names the stick by its first character, the drive letter, and joins
                // its four commands with CRLF, with no line break at the end.
                Assert.Equal("SELECT VOLUME=" + stick[0] + "\r\nFORMAT FS=FAT32 LABEL=\"NORRANO\" QUICK OVERRIDE\r\nACTIVE\r\nEXIT", File.ReadAllText(script));
                Assert.True(new DiskPartition().CreatePartition(script));
                // A path with a stray quote makes CreatePartition return false instead of
                // throwing.
                Assert.False(new DiskPartition().CreatePartition(script + "\""));

                // Without DiskPart on the path the format fails, and the stage says so.
                statuses.Clear();
                string path = Environment.GetEnvironmentVariable("PATH");
                // A PATH that points nowhere hides DiskPart; the original value is restored in
                // finally so later tests still find their tools.
                Environment.SetEnvironmentVariable("PATH", "/nonexistent");
                try
                {
                    Assert.False((bool)WindowsHost.RunStage(format, null, statuses).Result);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
                // The failed format reports DriveNotReady after Formatting.
                Assert.Equal(new[] { DriveStatus.Formatting, DriveStatus.DriveNotReady }, statuses.ToArray());
            }
            finally
            {
                WindowsHost.UnmountDrive(stick);
                Directory.Delete(source, true);
            }
        }

        [Fact]
        public void CopyCountsFilesOnBothDrivesForItsProgress()
        {
            string disc = WindowsHost.MountDrive();
            string stick = WindowsHost.MountDrive();
            try
            {
                WindowsHost.WriteFile(disc, "setup.exe");
                WindowsHost.WriteFile(disc, Path.Combine("sources", "boot.wim"));
                WindowsHost.WriteFile(disc, Path.Combine("sources", "sub", "install.wim"));
                WindowsHost.WriteFile(stick, "setup.exe");
                CopyFileBackgroundWorker copy = new CopyFileBackgroundWorker();

                Assert.Equal(DriveStatus.Ready, copy.SetActiveDrive(disc, stick));
                // Files are counted recursively: setup.exe, boot.wim and sources\sub\install.wim
                // make three on the disc, and setup.exe makes one on the stick.
                Assert.Equal(3, copy.SourceDriveFileCount);
                Assert.Equal(1, copy.DestinationDriveFileCount);

                int percentage;
                copy.CalcCompletePercetage(out percentage);
                // 1 of 3 files gives 33 and 2 of 3 below gives 66, so the percentage is truncated,
                // not rounded.
                Assert.Equal(33, percentage);
                WindowsHost.WriteFile(stick, Path.Combine("sources", "boot.wim"));
                copy.CalcCompletePercetage(out percentage);
                Assert.Equal(66, percentage);
            }
            finally
            {
                WindowsHost.UnmountDrive(disc);
                WindowsHost.UnmountDrive(stick);
            }
        }

        [Fact]
        public void EfiLoaderFollowsTheImageArchitectureAndKeepsOneAlreadyThere()
        {
            string stick = WindowsHost.NewFolder();
            Directory.CreateDirectory(Path.Combine(stick, "sources"));
            // The same two-edition install.wim that ImageStageTests reads as AMD64 first, then
            // x86.
            WindowsHost.MakeWim(Path.Combine(stick, "sources", "install.wim"), "9", "0");
            string programFolder = WorkingDirectory.GetCurrentDirectory(true);
            // The loaders are put into the shared program folder and removed in finally, so other
            // tests do not find them there.
            WindowsHost.WriteFile(programFolder, Path.Combine("efi", "boot", "bootx64.efi"), "x64 loader");
            WindowsHost.WriteFile(programFolder, Path.Combine("efi", "boot", "bootia32.efi"), "x86 loader");
            try
            {
                new EfiBoot().Copy(stick);
                Assert.Equal("x64 loader", File.ReadAllText(Path.Combine(stick, "efi", "boot", "bootx64.efi")));
                // Only the x64 loader is copied; the x86 one is left out.
                Assert.False(File.Exists(Path.Combine(stick, "efi", "boot", "bootia32.efi")));

                File.WriteAllText(Path.Combine(stick, "efi", "boot", "bootx64.efi"), "own loader");
                new EfiBoot().Copy(stick);
                // A second Copy does not overwrite a loader that is already on the stick.
                Assert.Equal("own loader", File.ReadAllText(Path.Combine(stick, "efi", "boot", "bootx64.efi")));
            }
            finally
            {
                Directory.Delete(Path.Combine(programFolder, "efi"), true);
                Directory.Delete(stick, true);
            }
        }

        [Fact]
        public void BootSectorIsWrittenThroughBootsectAndFailsWithoutIt()
        {
            string stick = WindowsHost.MountDrive();
            string bootsect = Path.Combine(WorkingDirectory.GetCurrentDirectory(true), "bootsect.exe");
            try
            {
                InstallBootloaderBackgroundWorker bootloader = new InstallBootloaderBackgroundWorker();
                List<DriveStatus> statuses = new List<DriveStatus>();

                Assert.Equal(DriveStatus.Ready, bootloader.SetActiveDrive(stick));
                // A successful boot-sector stage leaves Result null, not true, while the failure
                // below gives false.
                Assert.Null(WindowsHost.RunStage(bootloader, null, statuses).Result);

                Assert.Equal(new[] { DriveStatus.InstallBootloader, DriveStatus.Ready }, statuses.ToArray());

                statuses.Clear();
                // Moving bootsect.exe out of the program folder makes the stage fail with
                // BootloaderError.
                File.Move(bootsect, bootsect + ".away");
                Assert.False((bool)WindowsHost.RunStage(bootloader, null, statuses).Result);
                Assert.Equal(new[] { DriveStatus.InstallBootloader, DriveStatus.BootloaderError }, statuses.ToArray());
            }
            finally
            {
                // The file is moved back only if the move happened, so a failure earlier in the
                // test does not throw here and hide the first error.
                if (File.Exists(bootsect + ".away"))
                    File.Move(bootsect + ".away", bootsect);
                WindowsHost.UnmountDrive(stick);
            }
        }
    }
}
