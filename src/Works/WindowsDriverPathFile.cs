/*
 * Reads and writes a list of WindowsDriverPath entries as an XML file at FilePath. Write builds
 * one WindowsDriverPath element per entry under a WindowsDriverPaths root and marks the file
 * hidden. Read loads the root and turns each child element back into an object with XmlSerializer.
 * This works because the element and child names equal the type and property names.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
//
using Norrano.Xml;
//


namespace WindowsImageTool.Works
{
    #region WindowsDriverPathFile
    class WindowsDriverPathFile : XmlBaseFile
    {
        public WindowsDriverPathFile() : this(string.Empty)
        { }

        public WindowsDriverPathFile(string filePath)
        {
            FilePath = filePath;
        }

        // Methods
        public void Read(ref List<WindowsDriverPath> pWindowsDriverPaths)
        {
            //
            if (pWindowsDriverPaths == null)
            {
                return;
            }
            //
            if (pWindowsDriverPaths.Count > 0)
            {
                // The caller's list is emptied first, so it ends up holding only what this read
                // loaded; an empty path leaves it empty.
                pWindowsDriverPaths.Clear();
            }
            //
            if (FilePath.Length == 0)
            {
                return;
            }
            //
            try
            {
                //
                XElement wdpRoot = XElement.Load(FilePath);
                IEnumerable<XElement> wdpCollection = wdpRoot.Elements();
                //
                foreach (XElement wdp in wdpCollection)
                {
                    // 
                    WindowsDriverPath wdpTemp = DeSerializer(wdp);
                    // If any element fails, the catch below empties the list, so a partly readable
                    // file never yields a partial list.
                    pWindowsDriverPaths.Add(wdpTemp);
                    //
                }
                //
            }
            catch
            {
                //
                // if has exception, return to empty list
                if (pWindowsDriverPaths.Count > 0)
                {
                    pWindowsDriverPaths.Clear();
                }
            }
        }

        public void Write(List<WindowsDriverPath> windowsDriverPaths)
        {
            //
            if (windowsDriverPaths == null)
            {
                return;
            }
            //
            if (string.IsNullOrEmpty(FilePath) ||
                string.IsNullOrWhiteSpace(FilePath))
            {
                // A blank path is rejected before any file is deleted.
                throw new FileNotFoundException();
            }
            //
            try
            {
                //
                if (File.Exists(FilePath))
                {
                    // Deleting first matters: saving over an existing hidden file throws
                    // UnauthorizedAccessException, and every file this method writes is hidden.
                    File.Delete(FilePath);
                }
                //
                XElement wdpRoot = new XElement("WindowsDriverPaths");
                //
                foreach (WindowsDriverPath wdp in windowsDriverPaths)
                {
                    //
                    XElement wdpTemp =
                        new XElement("WindowsDriverPath",
                                        new XElement("Manufacture", wdp.Manufacture),
                                        new XElement("Type", wdp.Type),
                                        new XElement("PathX86", wdp.PathX86),
                                        new XElement("PathX64", wdp.PathX64)
                                    );
                    //
                    wdpRoot.Add(wdpTemp);
                    //
                }
                //
                wdpRoot.Save(FilePath);
                //
                if ((File.GetAttributes(FilePath) & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    // The hidden flag is added to whatever attributes the saved file already has;
                    // errors from any step reach the caller unchanged.
                    File.SetAttributes(FilePath, File.GetAttributes(FilePath) | FileAttributes.Hidden);
                }
                //
            }
            catch
            {
                //
                throw;
                //
            }
        }

        /// <summary>
        /// A new XmlSerializer is created for each element. The Type child holds the enum name that
        /// XElement wrote, which the serializer parses back.
        /// </summary>
        private WindowsDriverPath DeSerializer(XElement element)
        {
            XmlSerializer targetSerializer = new XmlSerializer(typeof(WindowsDriverPath));
            //
            return (WindowsDriverPath)targetSerializer.Deserialize(element.CreateReader());
        }
    }
    #endregion
}
