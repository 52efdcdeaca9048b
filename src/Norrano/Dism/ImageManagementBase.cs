/*
 * Runs dism.exe as a child process to list, mount, unmount and service the images of one image
 * file. Every public method builds a switch string from the noun and switches its subclass gives
 * and the caller's paths, then hands it to Execute. Execute runs DISM with English output, parses
 * its "Name : value" lines into blocks and reports success as exit code 0. GetImageInfo and
 * GetMountedWimInfo turn those blocks into info objects; the other methods use only the success
 * flag. Nothing changes after construction except ImageFilePath, which GetImageInfo and MountImage
 * read on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
//
using Norrano.Diagnostics;
using WindowsImageTool.Works;
//

namespace Norrano.Dism
{
    #region ImageManagementBase
    /// <summary>
    /// Lists, mounts and services the images of one image file by running dism.exe; the
    /// subclasses give the switches of their DISM version. Exit code 0 counts as success.
    /// </summary>
    internal abstract class ImageManagementBase
    {
        #region Member
        // "Wim" (Windows 7) or "Image" (Windows 8 and later) in /Get-WimInfo, /WimFile: and so on.
        private readonly string m_imageNoun;
        /// <summary>
        /// The whole cleanup switch, which Cleanup passes to DISM as its only argument.
        /// </summary>
        private readonly string m_cleanupSwitch;
        /// <summary>
        /// When false, AddPackage drops /PreventPending even if the caller asks for it; the Windows
        /// 7 subclass passes false.
        /// </summary>
        private readonly bool m_preventPendingSupported;
        #endregion

        #region Constructor
        /// <summary>
        /// Subclasses fix the noun and switches; for example, the noun "Image" makes MountImage
        /// send /Mount-Image /ImageFile:"...".
        /// </summary>
        protected ImageManagementBase(string imageFilePath, string imageNoun, string cleanupSwitch, bool preventPendingSupported)
        {
            ImageFilePath = imageFilePath;
            m_imageNoun = imageNoun;
            m_cleanupSwitch = cleanupSwitch;
            m_preventPendingSupported = preventPendingSupported;
        }
        #endregion

        #region Property
        /// <summary>
        /// Only GetImageInfo and MountImage read this, on each call, so it can change between
        /// calls; unmount, cleanup and servicing work on a mount folder or across all mounts.
        /// </summary>
        public string ImageFilePath { get; set; }
        #endregion

        #region Method
        /// <summary>
        /// Every image that DISM lists is an Install image; one whose details (its processor
        /// type) DISM does not give stays Unknown. A DISM failure leaves the list empty.
        /// </summary>
        public void GetImageInfo(ref List<GbtDismImageInfo> pImageInfos)
        {
            // With noun "Wim" and file C:\a.wim this gives /Get-WimInfo /WimFile:"C:\a.wim"; the
            // per-image query below appends /Index:n to it.
            string infoArguments = string.Format(CultureInfo.InvariantCulture, "/Get-{0}Info /{0}File:\"{1}\"", m_imageNoun, ImageFilePath);
            List<Dictionary<string, string>> images;
            List<Dictionary<string, string>> details;
            GbtDismProcessorArchitecture architecture;
            string value;
            //
            pImageInfos.Clear();
            //
            if (Execute(infoArguments, "Index", out images) == false)
            {
                // The list was cleared first, so a failed listing leaves it empty instead of
                // holding the previous file's images.
                return;
            }
            //
            foreach (Dictionary<string, string> image in images)
            {
                GbtDismImageInfo info = new GbtDismImageInfo();
                // Each block begins at its "Index" line, so this key is always present.
                info.ImageIndex = int.Parse(image["Index"], CultureInfo.InvariantCulture);
                // Stays Unknown unless the detail query below succeeds and yields an Architecture
                // that parses.
                info.ImageType = GbtDismImageType.Unknown;
                //
                if (Execute(string.Format(CultureInfo.InvariantCulture, "{0} /Index:{1}", infoArguments, info.ImageIndex), "Index", out details) &&
                    details.Count > 0 &&
                    details[0].TryGetValue("Architecture", out value) &&
                    Enum.TryParse(value, true, out architecture))
                {
                    // Reached only when the architecture parsed; Enum.TryParse ignores case and
                    // also accepts a number, so "9" gives AMD64.
                    info.ImageType = GbtDismImageType.Install;
                    info.Architecture = architecture;
                }
                //
                pImageInfos.Add(info);
            }
        }

        /// <summary>
        /// One entry per "Mount Dir" block; fields missing from a block fall back to an empty
        /// string, 0 and false.
        /// </summary>
        public void GetMountedWimInfo(ref List<MountedWimInfo> pMountedWimInfos)
        {
            List<Dictionary<string, string>> mounts;
            string value;
            //
            pMountedWimInfos.Clear();
            //
            if (Execute(string.Format(CultureInfo.InvariantCulture, "/Get-Mounted{0}Info", m_imageNoun), "Mount Dir", out mounts) == false)
            {
                // A failed query leaves the list it already cleared empty.
                return;
            }
            //
            foreach (Dictionary<string, string> mount in mounts)
            {
                MountedWimInfo info = new MountedWimInfo();
                info.MountDir = mount["Mount Dir"];
                info.ImageFile = mount.TryGetValue("Image File", out value) ? value : string.Empty;
                info.ImageIndex = mount.TryGetValue("Image Index", out value) ? int.Parse(value, CultureInfo.InvariantCulture) : 0;
                // True only for the exact text "Yes", so a read-only mount gives false; Status
                // likewise needs exactly "Ok".
                info.MountedReadOrWrite = mount.TryGetValue("Mounted Read/Write", out value) && value == "Yes";
                info.Status = mount.TryGetValue("Status", out value) && value == "Ok";
                //
                pMountedWimInfos.Add(info);
            }
        }

        /// <summary>
        /// Appends /ReadOnly only when asked; for example, index 2 read-only gives /Mount-Wim
        /// /WimFile:"..." /Index:2 /MountDir:"..." /ReadOnly with the Windows 7 noun.
        /// </summary>
        public bool MountImage(string mountDir, int imageIndex, bool readOnly)
        {
            return Execute(string.Format(CultureInfo.InvariantCulture, "/Mount-{0} /{0}File:\"{1}\" /Index:{2} /MountDir:\"{3}\"{4}",
                                         m_imageNoun, ImageFilePath, imageIndex, mountDir, readOnly ? " /ReadOnly" : string.Empty));
        }

        /// <summary>
        /// Commits the mounted image's changes or discards them; there is no third mode.
        /// </summary>
        public bool UnmountImage(string mountDir, bool commit)
        {
            return Execute(string.Format(CultureInfo.InvariantCulture, "/Unmount-{0} /MountDir:\"{1}\" {2}",
                                         m_imageNoun, mountDir, commit ? "/Commit" : "/Discard"));
        }

        /// <summary>
        /// Runs the subclass's cleanup switch with no image file or mount folder.
        /// </summary>
        public bool Cleanup()
        {
            return Execute(m_cleanupSwitch);
        }

        public bool AddDriver(string mountDir, List<string> driverPaths, bool recurse, bool forceUnsigned)
        {
            // Starts true, so an empty list succeeds; &= still tries every remaining driver after
            // a failure, and a single failure makes the whole result false.
            bool returnValue = true;
            //
            foreach (string driverPath in driverPaths)
            {
                returnValue &= Execute(string.Format(CultureInfo.InvariantCulture, "/Image:\"{0}\" /Add-Driver /Driver:\"{1}\"{2}{3}",
                                                     mountDir, driverPath, recurse ? " /Recurse" : string.Empty, forceUnsigned ? " /ForceUnsigned" : string.Empty));
            }
            //
            return returnValue;
        }

        /// <summary>
        /// Like AddDriver, each package is its own DISM call, every package is tried, and the
        /// result is true only when every call exits 0.
        /// </summary>
        public bool AddPackage(string mountDir, List<string> packagePaths, bool ignoreCheck, bool preventPending)
        {
            bool returnValue = true;
            //
            foreach (string packagePath in packagePaths)
            {
                // /PreventPending needs both the caller's flag and support from the subclass.
                returnValue &= Execute(string.Format(CultureInfo.InvariantCulture, "/Image:\"{0}\" /Add-Package /PackagePath:\"{1}\"{2}{3}",
                                                     mountDir, packagePath, ignoreCheck ? " /IgnoreCheck" : string.Empty,
                                                     (preventPending && m_preventPendingSupported) ? " /PreventPending" : string.Empty));
            }
            //
            return returnValue;
        }
        #endregion

        #region Private
        /// <summary>
        /// Runs DISM for its exit code only; with a null block key every output line is read and
        /// dropped.
        /// </summary>
        private bool Execute(string arguments)
        {
            List<Dictionary<string, string>> blocks;
            //
            return Execute(arguments, null, out blocks);
        }

        /// <summary>
        /// Runs DISM and reads its "Name : value" lines into blocks, a new block starting at each
        /// blockKey line. False when DISM cannot be started or exits with a non-zero code.
        /// </summary>
        private bool Execute(string arguments, string blockKey, out List<Dictionary<string, string>> pBlocks)
        {
            string line;
            int separator;
            //
            pBlocks = new List<Dictionary<string, string>>();
            //
            try
            {
                // /English makes DISM print its field names in English, so keys such as "Index"
                // and "Mount Dir" match whatever the system language is.
                ProcessStartInfo startInfo = new ProcessStartInfo("dism.exe", "/English " + arguments);
                // Standard output can only be redirected with shell execution turned off.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                //
                using (Process process = Process.Start(startInfo))
                {
                    // Output is read to the end before WaitForExit; waiting first could block for
                    // good once DISM fills the output pipe.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        separator = line.IndexOf(" : ", StringComparison.Ordinal);
                        // With no block key, or on a line without " : ", nothing is recorded.
                        if (blockKey == null || separator < 0)
                        {
                            continue;
                        }
                        //
                        string key = line.Substring(0, separator).Trim();
                        // For example, "Index : 2" opens a new block, and the lines after it fill
                        // that block until the next "Index".
                        if (key == blockKey)
                        {
                            pBlocks.Add(new Dictionary<string, string>());
                        }
                        //
                        if (pBlocks.Count > 0)
                        {
                            // Lines before the first block key are dropped by the count check, and
                            // a repeated key in one block keeps its last value. The +3 skips " :
                            // ", so "Mount Dir : C:\m" gives key "Mount Dir" and value "C:\m".
                            pBlocks[pBlocks.Count - 1][key] = line.Substring(separator + 3).Trim();
                        }
                    }
                    //
                    process.WaitForExit();
                    //
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                // Start failures, such as dism.exe not being found, land here; the full exception
                // goes to the trace output with the time.
                DebugConsole.WriteLine(ex.ToString(), EventLogEntryType.Error, true);
                // Blocks parsed before the exception are dropped, so a thrown failure returns no
                // partial output.
                pBlocks.Clear();
                return false;
            }
        }
        #endregion
    }
    #endregion
}
