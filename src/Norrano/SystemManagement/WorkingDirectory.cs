using System.IO;
using System.Reflection;

namespace Norrano.SystemManagement
{
    #region WorkingDirectory
    /// <summary>
    /// The folder the program works in: its own folder, or the process's current directory.
    /// </summary>
    public static class WorkingDirectory
    {
        /// <summary>
        /// With true, the folder that holds the program, where chipset.xml, hotfix.xml and
        /// efi\boot lie; with false, the process's current directory.
        /// </summary>
        public static string GetCurrentDirectory(bool programDirectory)
        {
            if (programDirectory == false)
            {
                return Directory.GetCurrentDirectory();
            }
            //
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
    #endregion
}
