namespace Norrano.Dism
{
    #region GbtDismImageInfo
    /// <summary>
    /// One image of an image file, as DISM lists it.
    /// </summary>
    public class GbtDismImageInfo
    {
        public int ImageIndex { get; set; }
        public GbtDismImageType ImageType { get; set; }
        public GbtDismProcessorArchitecture Architecture { get; set; }
    }
    #endregion
}
