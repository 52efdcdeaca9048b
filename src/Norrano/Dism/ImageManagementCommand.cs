namespace Norrano.Dism
{
    #region ImageManagementCommand
    /// <summary>
    /// DISM as Windows 7 has it: the /...-Wim switches and /Cleanup-Wim.
    /// </summary>
    internal class ImageManagementCommand : ImageManagementBase
    {
        public ImageManagementCommand() : this(string.Empty)
        { }

        public ImageManagementCommand(string imageFilePath) : base(imageFilePath, "Wim", "/Cleanup-Wim", false)
        { }
    }
    #endregion
}
