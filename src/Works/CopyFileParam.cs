/*
 * Carries the source and destination root paths for a copy job.
 */
namespace WindowsImageTool.Works
{
    #region CopyFileParam
    class CopyFileParam
    {
        public string SourceRootPath { get; set; }
        public string DestinationRootPath { get; set; }

        public CopyFileParam()
        { }
    }
    #endregion
}
