// Stand-in for the plug-in SDK's bug report contract.
namespace Maps.Plugins.Interfaces.Services.BugreportService
{
    public interface IBugReportService
    {
        bool IsOnlineBugReportAvailable { get; }
        string GenerateBugReport(string comment = "", bool saveToTemp = false);
        void SendReport(string reportPath);
        void CreateAndSendBugReport();
    }
}
