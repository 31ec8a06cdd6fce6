/*
 * Node of the folder browser: display name, full path and direct subfolders, filled one level
 * deep.
 */
using System.Collections.Generic;

namespace ZALVIRIO.SCADA.MultiProcessService.Models
{
    public class DirInfo
    {
        public string Name { get; set; }

        public string DirPath { get; set; }

        public List<DirInfo> ChildDir { get; set; } = new List<DirInfo>();
    }
}
