/*
 * DriveUpdateInfo is one item posted to DriveUpdateModels (process, update Id, IsUpdate flag);
 * DriveUpdateModel is a pending update returned by a process, tagged with its project name and
 * process id.
 */
namespace ZALVIRIO.SCADA.MultiProcessService.Models
{
    public class DriveUpdateInfo
    {
        public int ProcessId { get; set; }

        public string Id { get; set; }

        public bool IsUpdate { get; set; }
    }

    public class DriveUpdateModel
    {
        public int ProcessId { get; set; }

        public string ProjectName { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }
    }
}
