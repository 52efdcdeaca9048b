/*
 * Persists a list of WindowsHotfixPath entries as an XML file at FilePath. Write emits a
 * WindowsHotfixPaths root with one WindowsHotfixPath element per entry and sets the file's hidden
 * attribute. Read walks the root's child elements and rebuilds each entry with XmlSerializer,
 * relying on the element names matching the type and its properties.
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
    #region WindowsHotfixPathFile
    class WindowsHotfixPathFile : XmlBaseFile
    {
        #region Constructor
        public WindowsHotfixPathFile() : this(string.Empty)
        { }

        public WindowsHotfixPathFile(string filePath)
        {
            FilePath = filePath;
        }
        #endregion

        #region Method
        // Methods
        public void Read(ref List<WindowsHotfixPath> pWindowsHotfixPaths)
        {
            //
            if (pWindowsHotfixPaths == null)
            {
                return;
            }
            //
            if (pWindowsHotfixPaths.Count > 0)
            {
                // Any earlier content of the caller's list is dropped before loading, and an empty
                // FilePath returns with the list empty.
                pWindowsHotfixPaths.Clear();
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
                XElement whpRoot = XElement.Load(FilePath);
                IEnumerable<XElement> whpCollection = whpRoot.Elements();
                //
                foreach (XElement whp in whpCollection)
                {
                    // 
                    WindowsHotfixPath whpTemp = DeSerializer(whp);
                    // Entries are added one by one; a failure on any of them sends control to the
                    // catch, which clears the list again.
                    pWindowsHotfixPaths.Add(whpTemp);
                    //
                }
                //
            }
            catch
            {
                //
                // if has exception, return to empty list
                if (pWindowsHotfixPaths.Count > 0)
                {
                    pWindowsHotfixPaths.Clear();
                }
            }
        }

        public void Write(List<WindowsHotfixPath> windowsHotfixPaths)
        {
            //
            if (windowsHotfixPaths == null)
            {
                return;
            }
            //
            if (string.IsNullOrEmpty(FilePath) ||
                string.IsNullOrWhiteSpace(FilePath))
            {
                // Without a usable path nothing is deleted or written.
                throw new FileNotFoundException();
            }
            //
            try
            {
                //
                if (File.Exists(FilePath))
                {
                    // The old file is removed because Save cannot overwrite a file that carries
                    // the hidden attribute, which this method always sets.
                    File.Delete(FilePath);
                }
                //
                XElement whpRoot = new XElement("WindowsHotfixPaths");
                //
                foreach (WindowsHotfixPath whp in windowsHotfixPaths)
                {
                    //
                    XElement whpTemp =
                        new XElement("WindowsHotfixPath",
                                        new XElement("Manufacture", whp.Manufacture),
                                        new XElement("PathX86", whp.PathX86),
                                        new XElement("PathX64", whp.PathX64)
                                    );
                    //
                    whpRoot.Add(whpTemp);
                    //
                }
                //
                whpRoot.Save(FilePath);
                //
                if ((File.GetAttributes(FilePath) & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    // Hidden is combined with the attributes already present; failures anywhere in
                    // the write are rethrown unchanged to the caller.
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
        /// Builds a serializer for WindowsHotfixPath on every call and reads the element through an
        /// XmlReader created from it.
        /// </summary>
        private WindowsHotfixPath DeSerializer(XElement element)
        {
            XmlSerializer targetSerializer = new XmlSerializer(typeof(WindowsHotfixPath));
            //
            return (WindowsHotfixPath)targetSerializer.Deserialize(element.CreateReader());
        }
        #endregion
    }
    #endregion
}
