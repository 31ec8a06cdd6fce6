/*
 * Server address saved as JSON; Port defaults to 7696 when not given.
 */
using Newtonsoft.Json;

namespace ZALVIRIO.SCADA.FileService.Models
{
    public class FileServerConfig
    {
        public string Ip { get; set; } = string.Empty;

        public int Port { get; set; } = 7696;
    }
}
