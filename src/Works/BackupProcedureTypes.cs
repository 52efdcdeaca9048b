namespace WindowsImageTool.Works
{
    #region BackupProcedureTypes
    /// <summary>
    /// The chain of stages that one run takes, chosen from the source, the stick and the driver
    /// boxes.
    /// </summary>
    public enum BackupProcedureTypes
    {
        None,
        BackupAndInstallDriverAndBootloader,
        BackupAndBootloader,
        InstallDriverAndBootloader,
        InstallBootloader
    }
    #endregion
}
