/*
 * UpdateFiles request: program folder Dir plus names of files to fetch.
 */
using System.Collections.Generic;

namespace ZALVIRIO.SCADA.FileService.Models
{
    public class UpdateFilesModel
    {
        public string Dir { get; set; }
        public List<string> Files { get; set; }
    }
}
