/*
 * Checks how the disc verifier and the format, copy and boot-sector workers screen their drive
 * arguments. Each test uses its own temp folder, which holds an empty sources subfolder and which
 * Dispose deletes; a path inside it that is never created serves as the missing drive.
 */
using System;
using System.IO;
using WindowsImageTool.Works;
using Xunit;

namespace WindowsImageTool.Tests
{
    public class DriveCheckTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "wit-drive-" + Guid.NewGuid().ToString("N"));

        public DriveCheckTests()
        {
            Directory.CreateDirectory(Path.Combine(m_folder, "sources"));
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void DiscNeedsBootAndInstallImages()
        {
            WindowsDiscVerification verification = new WindowsDiscVerification();
            File.WriteAllText(Path.Combine(m_folder, "sources", "boot.wim"), "x");
            // boot.wim alone is not enough; both images must exist.
            Assert.False(verification.IsExist4RequiredFiles(m_folder));

            // The check asks for "Install.wim", which Windows finds in any letter case.
            File.WriteAllText(Path.Combine(m_folder, "sources", "Install.wim"), "x");
            Assert.True(verification.IsExist4RequiredFiles(m_folder));

            File.Delete(Path.Combine(m_folder, "sources", "boot.wim"));
            // Removing boot.wim fails the check again, so neither file passes alone.
            Assert.False(verification.IsExist4RequiredFiles(m_folder));
        }

        [Fact]
        public void FormatAndCopyRefuseEmptySameAndMissingDrives()
        {
            string missing = Path.Combine(m_folder, "missing");
            FormatDiskBackgroundWorker format = new FormatDiskBackgroundWorker();
            CopyFileBackgroundWorker copy = new CopyFileBackgroundWorker();

            // Format answers NoDevices for an empty source, a blank destination, and a destination
            // that names the source in other letter case.
            Assert.Equal(DriveStatus.NoDevices, format.SetActiveDrive("", m_folder));
            Assert.Equal(DriveStatus.NoDevices, format.SetActiveDrive(m_folder, " "));
            Assert.Equal(DriveStatus.NoDevices, format.SetActiveDrive(m_folder, m_folder.ToUpperInvariant()));
            // A missing source gives NoMedia; a missing destination gives IncompatibleDevice.
            Assert.Equal(DriveStatus.NoMedia, format.SetActiveDrive(missing, m_folder));
            Assert.Equal(DriveStatus.IncompatibleDevice, format.SetActiveDrive(m_folder, missing));

            Assert.Equal(DriveStatus.NoDevices, copy.SetActiveDrive("", m_folder));
            // Copy also refuses a destination equal to the source.
            Assert.Equal(DriveStatus.NoDevices, copy.SetActiveDrive(m_folder, m_folder));
            Assert.Equal(DriveStatus.NoMedia, copy.SetActiveDrive(missing, m_folder));
            Assert.Equal(DriveStatus.IncompatibleDevice, copy.SetActiveDrive(m_folder, missing));
        }

        [Fact]
        public void BootSectorRefusesEmptyAndMissingDrives()
        {
            InstallBootloaderBackgroundWorker bootloader = new InstallBootloaderBackgroundWorker();

            // An empty path gives NoDevices.
            Assert.Equal(DriveStatus.NoDevices, bootloader.SetActiveDrive(""));
            Assert.Equal(DriveStatus.IncompatibleDevice, bootloader.SetActiveDrive(Path.Combine(m_folder, "missing")));
            // The failed check also stays in Status afterwards.
            Assert.Equal(DriveStatus.IncompatibleDevice, bootloader.Status);
        }
    }
}
