/*
 * One read-only flag; ServicesStartup sets it from IsAutomationRun.
 */
namespace Maps.Plugins.Services.Services.AutomationStateService
{
    public interface IAutomationStateService
    {
        bool IsThisAnAutomationRun { get; }
    }
}
