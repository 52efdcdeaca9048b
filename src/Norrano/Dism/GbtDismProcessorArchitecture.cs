namespace Norrano.Dism
{
    #region GbtDismProcessorArchitecture
    /// <summary>
    /// The processor type of an image, by the values that Windows gives them; x64 is AMD64.
    /// </summary>
    public enum GbtDismProcessorArchitecture
    {
        x86 = 0,
        AMD64 = 9,
        x64 = AMD64
    }
    #endregion
}
