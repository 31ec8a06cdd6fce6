/*
 * One server file: its name plus Base64 content, which FileController decodes before writing.
 */
using ZALVIRIO.SCADC.MonitorCommon;

namespace ZALVIRIO.SCADA.FileService.Models
{
    public class DownloadFileModel
    {
        public string FileName { get; set; }
        public string FileContent { get; set; }
    }
}
