/*
 * ImageManagementBase.GetImageInfo sets only Unknown or Install, never Boot.
 */
namespace Norrano.Dism
{
    #region GbtDismImageType
    public enum GbtDismImageType
    {
        Unknown,
        Boot,
        Install
    }
    #endregion
}
