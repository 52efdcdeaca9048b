/*
 * Checks whether a folder holds the Windows setup images sources\boot.wim and sources\install.wim.
 * The IsExist methods only test that the files are present. The IsCorrect methods also open each
 * image through an image manager chosen by OS version and require it to list at least one image.
 * Both combined checks test boot.wim first and stop at the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
//
using Norrano.Dism;
//

namespace WindowsImageTool.Works
{
    #region WindowsDiscVerification
    class WindowsDiscVerification
    {
        #region Method
        public bool IsCorrect(string targetPath)
        {
            bool returnValue = false;
            //
            if (string.IsNullOrEmpty(targetPath) ||
                string.IsNullOrWhiteSpace(targetPath))
            {
                // A blank or missing folder fails before any image is opened.
                return returnValue;
            }
            //
            if (Directory.Exists(targetPath) == false)
            {
                return returnValue;
            }
            //
            returnValue = IsCorrect4BootWim(targetPath);
            if (returnValue == false)
            {
                // install.wim is opened only after boot.wim has passed.
                return returnValue;
            }
            //
            returnValue = IsCorrect4InstallWim(targetPath);
            //
            return returnValue;
        }

        /// <summary>
        /// Opens the image through an image manager; IsExist4BootWim is the presence-only
        /// counterpart.
        /// </summary>
        public bool IsCorrect4BootWim(string targetPath)
        {
            bool returnValue = false;
            //
            returnValue = CheckCorrect4WimFile(targetPath, "sources", "boot.wim");
            //
            return returnValue;
        }

        public bool IsCorrect4InstallWim(string targetPath)
        {
            bool returnValue = false;
            //
            returnValue = CheckCorrect4WimFile(targetPath, "sources", "install.wim");
            //
            return returnValue;
        }

        public bool IsExist4RequiredFiles(string targetPath)
        {
            bool returnValue = false;
            //
            returnValue = IsExist4BootWim(targetPath);
            if (returnValue == false)
            {
                return returnValue;
            }
            //
            returnValue = IsExist4InstallWim(targetPath);
            //
            return returnValue;
        }

        public bool IsExist4BootWim(string targetPath)
        {
            bool returnValue = false;
            //
            returnValue = CheckExist4WimFile(targetPath, "sources", "boot.wim");
            //
            return returnValue;
        }

        /// <summary>
        /// File name lookups on Windows ignore case, so Install.wim here finds the same file as
        /// install.wim in IsCorrect4InstallWim.
        /// </summary>
        public bool IsExist4InstallWim(string targetPath)
        {
            bool returnValue = false;
            //
            returnValue = CheckExist4WimFile(targetPath, "sources", "Install.wim");
            //
            return returnValue;
        }

        /// <summary>
        /// Picks the image manager from Environment.OSVersion: 6.1 gets ImageManagementCommand,
        /// while 6.2, 6.3 and major version 10 get ImageManagementCommandEx. Any other version, or
        /// an exception from a constructor, leaves the output null, and the caller then reports the
        /// image as not correct.
        /// </summary>
        private void InitObject(string imageFilePath, out ImageManagementBase pNewImageManager)
        {
            pNewImageManager = null;
            //
            try
            {
                int winVer = Environment.OSVersion.Version.Major;
                switch (winVer)
                {
                    case 6:
                        // winVer now holds the minor number, because the outer switch has already
                        // branched on the major number.
                        winVer = Environment.OSVersion.Version.Minor;
                        switch (winVer)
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
                        /// 
                        /// Note:
                        /// This application is used WindowsOS version equals or greater than 6.1.7000.0
                        /// (This is Windows 7 version 3).
                        /// 
                        pNewImageManager = null;
                        break;
                }
            }
            catch
            {
                pNewImageManager = null;
            }
        }

        private bool CheckCorrect4WimFile(string targetPath, string folderName, string wimFileName)
        {
            // Returns true only when target\folder\file exists and the image manager reads at
            // least one image from it. For example, D:\ with sources and boot.wim gives
            // D:\sources\boot.wim.
            bool returnValue = false;
            string fileFound = string.Empty;
            //
            ImageManagementBase newImageManager = null;
            //
            if (string.IsNullOrEmpty(targetPath) ||
                string.IsNullOrWhiteSpace(targetPath))
            {
                return returnValue;
            }
            //
            if (Directory.Exists(targetPath) == false)
            {
                return returnValue;
            }
            //
            if (string.IsNullOrEmpty(folderName) ||
                string.IsNullOrWhiteSpace(folderName))
            {
                return returnValue;
            }
            //
            if (string.IsNullOrEmpty(wimFileName) ||
                string.IsNullOrWhiteSpace(wimFileName))
            {
                return returnValue;
            }
            //
            fileFound = Path.Combine(targetPath, folderName, wimFileName);
            //
            if (File.Exists(fileFound) == false)
            {
                // A missing file fails without any image manager being created.
                return returnValue;
            }
            //
            InitObject(fileFound, out newImageManager);
            //
            if (newImageManager == null)
            {
                // With no manager for this OS version the file cannot be checked, so it counts as
                // not correct.
                return returnValue;
            }

            List<GbtDismImageInfo> buffer = new List<GbtDismImageInfo>();
            // GetImageInfo fills the list passed by reference; an exception from it is not caught
            // here and reaches the caller.
            newImageManager.GetImageInfo(ref buffer);
            //
            returnValue = buffer.Count > 0;
            //

            return returnValue;
        }

        /// <summary>
        /// Uses the same argument checks and path building as CheckCorrect4WimFile, but only tests
        /// that the file is there, without opening it.
        /// </summary>
        private bool CheckExist4WimFile(string targetPath, string folderName, string wimFileName)
        {
            bool returnValue = false;
            string fileFound = string.Empty;
            //
            if (string.IsNullOrEmpty(targetPath) ||
                string.IsNullOrWhiteSpace(targetPath))
            {
                return returnValue;
            }
            //
            if (Directory.Exists(targetPath) == false)
            {
                return returnValue;
            }
            //
            if (string.IsNullOrEmpty(folderName) ||
                string.IsNullOrWhiteSpace(folderName))
            {
                return returnValue;
            }
            //
            if (string.IsNullOrEmpty(wimFileName) ||
                string.IsNullOrWhiteSpace(wimFileName))
            {
                return returnValue;
            }
            //

            fileFound = Path.Combine(targetPath, folderName, wimFileName);
            //
            if (File.Exists(fileFound) == false)
            {
                return returnValue;
            }
            //
            returnValue = true;
            //
            return returnValue;
        }
        #endregion
    }
    #endregion
}
