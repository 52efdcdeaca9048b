using System.IO;

namespace Norrano.Dism.Utilities
{
    #region DiskAid
    public static class DiskAid
    {
        /// <summary>
        /// The drive that holds the path, e.g. "E:\sources" gives the drive "E:\".
        /// </summary>
        public static DriveInfo GetDriveInfo(string path)
        {
            return new DriveInfo(path);
        }
    }
    #endregion
}
