/*
 * Results that drive checks return and stage workers report while they run; the tests expect, for
 * example, Formatting then Ready, or InstallBootloader then BootloaderError.
 */
namespace WindowsImageTool.Works
{
    #region DriveStatus
    /// <summary>
    /// The state of a drive or of the stage working on it, as the workers report it.
    /// </summary>
    public enum DriveStatus
    {
        /// <summary>
        /// A passed drive check and a finished stage both report Ready.
        /// </summary>
        Ready,
        NoDevices,
        NoDrive,
        NoMedia,
        DriveNotReady,
        IncompatibleDevice,
        DeviceTooSmall,
        DeviceInUse,
        DeviceNotFound,
        DeviceNotBlank,
        InsufficientFreeSpace,
        Formatting,
        SetActivePartition,
        Copying,
        CopyFailed,
        InstallBootloader,
        BootloaderError,
        Canceling,
        Canceled,
        Complete,
        CleanupWim,
        CheckDiscardChanges,
        MountImage,
        UnmountImage,
        /// <summary>
        /// Reported when a failed edition is unmounted with its changes discarded.
        /// </summary>
        UnmountImage4DiscardChanged,
        AddDriver2Image,
        AddDriverComplete,
        AddDriverFailed,
        AddPackage2Image,
        AddPackageComplete,
        AddPackageFailed,
        AddDriveAndPackageFailed,
        ErrorInvalidDisc,
        ErrorBootWimFileNotFound,
        ErrorInstallWimFileNotFound
    }
    #endregion
}
