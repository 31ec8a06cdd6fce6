/*
 * Pairs uploaded files with per-file target data in a single form model.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace ZALVIRIO.SCADA.FileService.Models
{
    public class PublishFileData
    {
        public List<IFormFile> Files { get; set; }
        public List<UpdateFileData> ExtraData { get; set; }
    }
}
