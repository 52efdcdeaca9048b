/*
 * Loads and saves the application header and version as XML through the XmlGenerater helper,
 * falling back to fixed defaults when a read fails. AppInformation is the plain data carried to
 * and from the file named by FilePath.
 */
using System;
using System.Xml.Serialization;
using System.IO;
//
using Norrano.Xml;
//
namespace WindowsImageTool.Utilities
{
    #region AppInformation
    public class AppInformation
    {
        public string Header { get; set; }
        public string Version { get; set; }
    }
    #endregion

    #region AppInformationFile
    public class AppInformationFile : XmlBaseFile
    {
        #region Constructor
        public AppInformationFile() : this(string.Empty)
        { }

        public AppInformationFile(string filePath)
        {
            FilePath = filePath;
        }
        #endregion

        #region Method
        // Methods
        public void Read(ref AppInformation pCurrentAppInformation)
        {
            //
            if (pCurrentAppInformation == null)
            {
                return;
            }
            //
            // default value.
            pCurrentAppInformation.Header = "NORRANO Windows USB Installation Tool";
            // The defaults go into the caller's object first, so it holds them even when nothing
            // is loaded.
            pCurrentAppInformation.Version = "-";
            //
            try
            {
                // On success the caller's reference is replaced by the new object, and the
                // defaulted instance set above is dropped.
                pCurrentAppInformation = XmlGenerater.SerializeObjectFromXML<AppInformation>(FilePath);
            }
            catch
            {
                //
                // if has exception, return to default value
                pCurrentAppInformation.Header = "NORRANO Windows USB Installation Tool";
                // Here the reference still points at the caller's object, because the assignment
                // above did not complete.
                pCurrentAppInformation.Version = "-";
            }
        }

        public void Write(AppInformation newAppInformation)
        {
            //
            if (newAppInformation == null)
            {
                return;
            }
            //
            if (string.IsNullOrEmpty(FilePath) ||
                string.IsNullOrWhiteSpace(FilePath))
            {
                // A blank path is rejected before any existing file is touched.
                throw new FileNotFoundException();
            }
            //
            if (File.Exists(FilePath))
            {
                // The old file is removed before the new content is serialised.
                File.Delete(FilePath);
            }
            //
            XmlGenerater.SerializeObjectToXML<AppInformation>(newAppInformation, FilePath);
        }
        #endregion
    }
    #endregion
}
