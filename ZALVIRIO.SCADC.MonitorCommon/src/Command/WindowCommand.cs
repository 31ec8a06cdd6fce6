/*
 * Keeps all of LinuxCommand's process handling and runs shell commands through cmd.exe /c and
 * services through sc instead.
 */
namespace ZALVIRIO.SCADC.MonitorCommon.Command
{
    /// <summary>
    /// Windows系统命令，进程操作与Linux相同，命令行与服务使用cmd.exe与sc
    /// </summary>
    public class WindowCommand : LinuxCommand
    {
        public override string ExcuteCmd(string commandStr) => Run("cmd.exe", "/c", commandStr);

        public override void StartService(string serviceName) => Run("sc", "start", serviceName);

        public override void StopService(string serviceName) => Run("sc", "stop", serviceName);
    }
}
