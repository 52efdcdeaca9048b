namespace Norrano.Dism
{
    #region ImageManagementCommandEx
    /// <summary>
    /// DISM as Windows 8, 8.1 and 10 have it: the /...-Image switches, /Cleanup-Mountpoints and
    /// /PreventPending.
    /// </summary>
    internal class ImageManagementCommandEx : ImageManagementBase
    {
        public ImageManagementCommandEx() : this(string.Empty)
        { }

        public ImageManagementCommandEx(string imageFilePath) : base(imageFilePath, "Image", "/Cleanup-Mountpoints", true)
        { }
    }
    #endregion
}
