/*
 * Content of Startup.syscfg, written as JSON for the main program: the chosen current project,
 * with DefaultProject empty unless given.
 */
namespace ZALVIRIO.SCADA.MultiProcessService.Models
{
    public class StartUp
    {
        public string DefaultProject { get; set; }

        public string CurrentProject { get; set; }

        public StartUp(string currentProject, string defaultProject = "")
        {
            DefaultProject = defaultProject;
            CurrentProject = currentProject;
        }
    }

}
