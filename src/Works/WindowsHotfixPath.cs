/*
 * Holds one hotfix entry: its Manufacture text plus separate x86 and x64 folder paths.
 */
namespace WindowsImageTool.Works
{
    #region WindowsHotfixPath
    public class WindowsHotfixPath
    {
        public string Manufacture { get; set; }
        public string PathX86 { get; set; }
        public string PathX64 { get; set; }

        public WindowsHotfixPath()
        { }
    }
    #endregion
}
