namespace WindowsImageTool.Works
{
    #region WindowsDriverTypes
    /// <summary>
    /// The kind of a driver entry in chipset.xml; Unknown entries are never added.
    /// </summary>
    public enum WindowsDriverTypes
    {
        Unknown,
        USB,
        NVMe
    }
    #endregion
}
