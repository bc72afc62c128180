// Stand-in for the Maps common library's logging contracts (Maps.Common.Services.Logging).
using System;

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        None, Application, ApplicationService, FprPlugin, Logging, PerseusLayoutPlugin, Plugin, PluginServices,
        ProjectService, ServicesInfrastructure
    }

    [Flags]
    public enum LogTarget
    {
        None = 0, ApplicationLog = 1, ProjectLog = 2, UIHandlerEventLog = 4, TraceLog = 8
    }

    public interface IAdapterLoggingService
    {
        void LogTrace(string logMessage, Originator core = Originator.Application, Exception exception = null);
        void LogInfo(string message, Originator originator = Originator.Application);
        void LogWarning(string message, Originator originator, Exception exception = null);
        void LogError(string message, Originator originator = Originator.Application, Exception exception = null);
    }

    public interface ILoggingService : IAdapterLoggingService
    {
        string LogLocation { get; }
        void LogInfo(string message, string originator);
        void LogWarning(string message, string originator, Exception exception = null);
        void LogError(string message, string originator, Exception exception = null);
        void LogInfo(string message, Originator originator, LogTarget logTarget);
        void LogInfo(string message, string originator, LogTarget logTarget);
        void LogError(string message, Originator originator, Exception exception, LogTarget logTarget);
        void LogError(string message, string originator, Exception exception, LogTarget logTarget);
        void LogWarning(string message, string originator, Exception exception, LogTarget logTarget);
        void SetProjectLog(string projectPath);
        void DisableProjectLog();
    }
}
