/*
 * Round-trips the driver list, the hotfix list and the application info through temporary XML
 * files, reads the lists that ship next to the program, and checks that a broken or missing file
 * reads as empty or as defaults. Each test instance gets its own temp folder, which the
 * constructor creates and Dispose deletes recursively after every test. Read takes its list by
 * ref, and the tests expect it to replace the contents, not add to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WindowsImageTool.Utilities;
using WindowsImageTool.Works;
using Xunit;

namespace WindowsImageTool.Tests
{
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps repeated or parallel runs from sharing a folder.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "wit-data-" + Guid.NewGuid().ToString("N"));

        public DataFileTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void DriverListWrittenReadsBackWithItsTypes()
        {
            string path = Path.Combine(m_folder, "chipset.xml");
            // Two entries of different types; the second has no x86 path, so only its x64 path is
            // checked.
            new WindowsDriverPathFile(path).Write(new List<WindowsDriverPath>
            {
                new WindowsDriverPath { Manufacture = "Intel", Type = WindowsDriverTypes.USB, PathX86 = @"USB\x86", PathX64 = @"USB\x64" },
                new WindowsDriverPath { Manufacture = "NVMe", Type = WindowsDriverTypes.NVMe, PathX64 = @"NVMe\x64" },
            });

            List<WindowsDriverPath> read = new List<WindowsDriverPath>();
            new WindowsDriverPathFile(path).Read(ref read);

            // Order is kept: the USB entry comes first, then NVMe.
            Assert.Equal(2, read.Count);
            Assert.Equal(WindowsDriverTypes.USB, read[0].Type);
            Assert.Equal(@"USB\x86", read[0].PathX86);
            Assert.Equal(@"USB\x64", read[0].PathX64);
            Assert.Equal(WindowsDriverTypes.NVMe, read[1].Type);
            Assert.Equal(@"NVMe\x64", read[1].PathX64);

            // Writing an empty list over the file and reading it into the two-entry list must
            // leave that list empty, which proves Read replaces its contents instead of adding to
            // them.
            new WindowsDriverPathFile(path).Write(new List<WindowsDriverPath>());
            new WindowsDriverPathFile(path).Read(ref read);
            Assert.Empty(read);
        }

        [Fact]
        public void HotfixListWrittenReadsBack()
        {
            string path = Path.Combine(m_folder, "hotfix.xml");
            new WindowsHotfixPathFile(path).Write(new List<WindowsHotfixPath>
            {
                new WindowsHotfixPath { Manufacture = "Microsoft", PathX86 = @"Hotfix\x86", PathX64 = @"Hotfix\x64" },
            });

            List<WindowsHotfixPath> read = new List<WindowsHotfixPath>();
            new WindowsHotfixPathFile(path).Read(ref read);

            Assert.Single(read);
            Assert.Equal(@"Hotfix\x86", read[0].PathX86);
            Assert.Equal(@"Hotfix\x64", read[0].PathX64);

            new WindowsHotfixPathFile(path).Write(new List<WindowsHotfixPath>());
            new WindowsHotfixPathFile(path).Read(ref read);
            Assert.Empty(read);
        }

        [Fact]
        public void ShippedListsReadWithTheirTypes()
        {
            // Both files are read from the folder of the assembly that holds WorkingDirectory, so
            // they must be deployed there.
            string programFolder = Norrano.SystemManagement.WorkingDirectory.GetCurrentDirectory(true);
            List<WindowsDriverPath> drivers = new List<WindowsDriverPath>();
            List<WindowsHotfixPath> hotfixes = new List<WindowsHotfixPath>();

            new WindowsDriverPathFile(Path.Combine(programFolder, "chipset.xml")).Read(ref drivers);
            new WindowsHotfixPathFile(Path.Combine(programFolder, "hotfix.xml")).Read(ref hotfixes);

            // The shipped driver list needs a USB entry and an NVMe entry, each with both
            // architecture paths filled in.
            Assert.Contains(drivers, d => d.Type == WindowsDriverTypes.USB && d.PathX86.Length > 0 && d.PathX64.Length > 0);
            Assert.Contains(drivers, d => d.Type == WindowsDriverTypes.NVMe && d.PathX86.Length > 0 && d.PathX64.Length > 0);
            // Exactly one hotfix entry is expected.
            Assert.Single(hotfixes);
            Assert.NotEmpty(hotfixes[0].PathX86);
            Assert.NotEmpty(hotfixes[0].PathX64);
        }

        [Fact]
        public void BrokenOrMissingListReadsAsEmpty()
        {
            string path = Path.Combine(m_folder, "broken.xml");
            // The root element is never closed and the Type value is not a WindowsDriverTypes
            // member; either one makes the XML unreadable.
            File.WriteAllText(path, "<WindowsDriverPaths><WindowsDriverPath><Type>Floppy</Type></WindowsDriverPath>");
            // Each list starts with one entry, so an empty result proves that Read cleared it on
            // failure.
            List<WindowsDriverPath> drivers = new List<WindowsDriverPath> { new WindowsDriverPath() };
            List<WindowsHotfixPath> hotfixes = new List<WindowsHotfixPath> { new WindowsHotfixPath() };

            new WindowsDriverPathFile(path).Read(ref drivers);
            new WindowsHotfixPathFile(Path.Combine(m_folder, "missing.xml")).Read(ref hotfixes);

            Assert.Empty(drivers);
            Assert.Empty(hotfixes);
        }

        [Fact]
        public void AppInformationComesFromItsFileElseFromDefaults()
        {
            string path = Path.Combine(m_folder, "AppInformation.xml");
            // Written through AppInformationFile and read back into a new object; the second read
            // points at a file that does not exist.
            new AppInformationFile(path).Write(new AppInformation { Header = "Tool", Version = "1.2" });

            AppInformation fromFile = new AppInformation();
            new AppInformationFile(path).Read(ref fromFile);
            AppInformation defaults = new AppInformation();
            new AppInformationFile(Path.Combine(m_folder, "missing.xml")).Read(ref defaults);

            Assert.Equal("Tool", fromFile.Header);
            Assert.Equal("1.2", fromFile.Version);
            // A missing file must yield these default texts.
            Assert.Equal("NORRANO Windows USB Installation Tool", defaults.Header);
            Assert.Equal("-", defaults.Version);
        }

        [Fact]
        public void ErrorTextsComeFromTheEmbeddedResources()
        {
            // Resource texts are compared word for word, so rewording a resource string fails this
            // test.
            Assert.Equal("No Media in DVD drive", Properties.Resources.SourceDvdNoMediaMessage);
            Assert.Equal("Add driver(s) to image failed", Properties.Resources.StatusAddDriverError);
            Assert.Equal("Unable to install bootloader: install.wim not found", Properties.Resources.StatusInstallWimFileNotFound);
        }
    }
}
