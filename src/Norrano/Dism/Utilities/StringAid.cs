using System.IO;

namespace Norrano.Dism.Utilities
{
    #region StringAid
    public static class StringAid
    {
        /// <summary>
        /// The folder of the same name under another root, e.g. ("D:\sources", "E:\") gives
        /// "E:\sources".
        /// </summary>
        public static string CombinePaths(string sourceFolder, string destinationRoot)
        {
            string folderName = Path.GetFileName(sourceFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            //
            return Path.Combine(destinationRoot, folderName);
        }
    }
    #endregion
}
