/*
 * Side-by-side record of one file's server and local version and MD5, built by GetDifferenceData
 * and sorted on IsDifference.
 */
namespace ZALVIRIO.SCADA.FileService.Models
{
    public class FileDifferenceInfo
    {
        public int Seq { get; set; }
        public string FileName { get; set; }
        public string LocalFileVersion { get; set; }
        public string ServerFileVersion { get; set; }
        public string LocalFileMd5 { get; set; }
        public string ServerFileMd5 { get; set; }
        public string FilePath { get; set; }
        public bool IsDefault { get; set; }
        public string Desc { get; set; }
        public string LastDesc { get; set; }
        public bool IsDifference 
        {
            get
            {
                // A missing server MD5 always counts as different. Otherwise any mismatch counts,
                // including a null local MD5 for a file absent locally.
                if(string.IsNullOrEmpty(ServerFileMd5))
                {
                    return true;
                }
                return ServerFileMd5 != LocalFileMd5;
            }
        }
    }
}
