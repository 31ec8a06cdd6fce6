/*
 * Names a file already uploaded to tmpUploads and the FileDir folder that UpdateLocalFiles copies
 * it into, along with its description, local version and order.
 */
namespace ZALVIRIO.SCADA.FileService.Models
{
    public class UpdateFileData
    {
        public string FileName { get; set; }
        public string Desc { get; set; }

        public string FileDir { get; set; }
        /// <summary>
        /// 本地文件版本
        /// </summary>
        public string LocalVersion { get; set; }

        public int Seq { get; set; }


    }
}
