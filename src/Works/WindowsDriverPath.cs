/*
 * Holds one driver entry: its Manufacture text, its WindowsDriverTypes value and separate folder
 * paths for x86 and x64.
 */
using System;

namespace WindowsImageTool.Works
{
    #region WindowsDriverPath
    public class WindowsDriverPath
    {
        public string Manufacture { get; set; }
        public WindowsDriverTypes Type { get; set; }
        public string PathX86 { get; set; }
        public string PathX64 { get; set; }

        public WindowsDriverPath()
        { }
    }
    #endregion
}
