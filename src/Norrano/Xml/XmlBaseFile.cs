namespace Norrano.Xml
{
    #region XmlBaseFile
    /// <summary>
    /// Base of the classes that read and write one XML file.
    /// </summary>
    public abstract class XmlBaseFile
    {
        public string FilePath { get; set; }
    }
    #endregion
}
