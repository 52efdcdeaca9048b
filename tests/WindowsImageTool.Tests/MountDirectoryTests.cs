/*
 * Checks GigabyteRootMountDirectory against the real file system. The shared instance must put its
 * boot and install mount folders directly under a project folder in common application data. Their
 * names must be "BW-" and "IW-" followed by one shared 14-digit stamp. Delete must refuse a folder
 * that still holds a file and remove it once it is empty.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using WindowsImageTool.Works;
using Xunit;

namespace WindowsImageTool.Tests
{
    public class MountDirectoryTests
    {
        [Fact]
        public void MountFoldersShareOneTimestampUnderTheProjectFolder()
        {
            GigabyteRootMountDirectory directory = GigabyteRootMountDirectory.Instance;
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CONTOSO", "WindowsImageTool");

            Assert.Equal(root, Path.GetDirectoryName(directory.MountPath4BootWim));
            Assert.Equal(root, Path.GetDirectoryName(directory.MountPath4InstallWim));
            Assert.Matches(new Regex(@"^BW-\d{14}$"), Path.GetFileName(directory.MountPath4BootWim));
            // Substring(3) strips the three-character "BW-" prefix, so the install folder must
            // carry the identical 14 digits.
            Assert.Equal("IW-" + Path.GetFileName(directory.MountPath4BootWim).Substring(3), Path.GetFileName(directory.MountPath4InstallWim));
            Assert.True(Directory.Exists(root));
        }

        [Fact]
        public void DeleteRemovesOnlyAnEmptyFolder()
        {
            GigabyteRootMountDirectory directory = new GigabyteRootMountDirectory();
            // The Guid suffix keeps repeated or parallel runs from meeting a leftover folder.
            string folder = directory.Get("delete-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "left.txt"), "x");

            Assert.False(directory.Delete(folder));
            Assert.True(Directory.Exists(folder));

            File.Delete(Path.Combine(folder, "left.txt"));
            Assert.True(directory.Delete(folder));
            Assert.False(Directory.Exists(folder));
            // Deleting a folder that is already gone still reports success.
            Assert.True(directory.Delete(folder));
        }
    }
}
