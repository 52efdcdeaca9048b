/*
 * Holds the details of one mounted image: mount folder, image file, image index, a
 * MountedReadOrWrite flag and a Status flag.
 */
namespace WindowsImageTool.Works
{
    #region MountedWimInfo
    class MountedWimInfo
    {
        public string MountDir { get; set; }
        public string ImageFile { get; set; }
        public int ImageIndex { get; set; }
        public bool MountedReadOrWrite { get; set; }
        public bool Status { get; set; }

        public MountedWimInfo()
        { }
    }
    #endregion
}
