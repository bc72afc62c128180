/*
 * Holds a single flag, fixed at construction, telling whether the current run was started by
 * automation.
 */
namespace Maps.Plugins.Services.Services.AutomationStateService
{
    public class AutomationStateService : IAutomationStateService
    {
        public bool IsThisAnAutomationRun { get; }
        
        public AutomationStateService(bool isThisAnAutomationRun)
        {
            this.IsThisAnAutomationRun = isThisAnAutomationRun;
        }
    }
}
