/*
 * Builds a diagnostic zip archive. Generate first has CreatePaths pick a unique timestamped
 * working folder and its matching zip path. It then writes a text file inside that folder in
 * sections: a random bug id with the description, application and microscope details, system and
 * process figures, user identity, and a list of gathered files. Each section goes through
 * AddInformation, which appends to the file named by the shared bugReportFullPath field, while
 * ManageAdditionalFiles copies screenshots and log, project and event files into the folder and
 * records failures as text instead of stopping. The folder is then zipped with Ionic.Zip and
 * deleted, and the zip path is returned.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Common.Utils;
using Ionic.Zip;

namespace Maps.Plugins.Services.BugReportService
{
    /// <summary>
    /// Defines and generates a bug report with a screenshot
    /// </summary>
    public class BugReport
    {
        /// <summary>
        /// Free text placed after the bug id at the top of the report; a null value just yields an
        /// empty description, since string concatenation treats null as empty.
        /// </summary>
        private readonly string description;
        /// <summary>
        /// Second folder searched for install and licensing logs; files found here are labelled as
        /// old in the file list.
        /// </summary>
        private const string DeprecatedInstallLogFolder = @"C:\Program Files\RENDARIO\Log\Installs";
        private const string InstallLogFolder = @"C:\ProgramData\Brimerel Scientific Maps\Log\Installation";

        public BugReport(string description)
        {
            this.description = description;
        }

        /// <summary>
        /// Services are resolved on each access rather than cached, so the report reflects whatever
        /// is registered when Generate runs.
        /// </summary>
        private IProjectService projectService
        {
            get { return MapsServices.GetService<IProjectService>(); }
        }

        private IPerseusApplication perseusApplication
        {
            get { return MapsServices.GetService<IPerseusApplication>(); }
        }

        private IConfigurationService configurationService
        {
            get { return MapsServices.GetService<IConfigurationService>(); }
        }

        /// <summary>
        /// Static, and used both by the log-copy step and by the fallback path in AddInformation.
        /// </summary>
        private static ILoggingService loggingService
        {
            get { return MapsServices.GetService<ILoggingService>(); }
        }

        /// <summary>
        /// File that every AddInformation call appends to; set by Generate and repointed to the log
        /// folder if an append fails.
        /// </summary>
        private string bugReportFullPath;

        /// <summary>
        /// Gets or sets a indication to the system to save the report in the Temp folder
        /// </summary>
        public bool SaveToTemp { get; set; }

        /// <summary>
        /// Gets the path to the bug report folder. Creates a new bug report folder if necessary
        /// The folder name is of form $"Maps_{currentDate}", where currentDate is of form yyyymmdd-hhmmss
        /// if a folder or report exists with the same name, the name is of form $"Maps_{currentDate} ({number_of_folder})" 
        /// </summary>
        private void CreatePaths()
        {
            // Get the path of the application data directory (C:\Users\<UserName>\AppData\Local\Brimerel Scientific\Maps)
            string userBugReportsPath;

            if (SaveToTemp)
            {
                userBugReportsPath = Path.GetTempPath();
            }
            else
            {
                userBugReportsPath = ConfigurationManager.AppSettings["BugReportFolderName"];
            }

            // When SaveToTemp is set, the temp path is absolute, so Path.Combine returns it
            // unchanged and the app-data root is ignored; otherwise the configured folder name is
            // placed under the app-data root.
            var userBugReportsFullPath = Path.Combine(configurationService.AppDataFullPath, userBugReportsPath);
            if (!Directory.Exists(userBugReportsFullPath))
            {
                Directory.CreateDirectory(userBugReportsFullPath);
            }

            var now = DateTime.Now;
            // Local time to the second, so two reports started in the same second share a name and
            // are separated by the loop below.
            var date = $"{now:yyyyMMdd-HHmmss}";

            var reportName = "Maps_" + date;
            CurrentBugFolder = reportName;
            CurrentBugReportsFullDir = Path.Combine(userBugReportsFullPath, CurrentBugFolder);

            int folderNumber = 2;
            // Probes both the folder and its future zip, because the folder is deleted after
            // zipping and only the zip remains; e.g. if Maps_<stamp>.zip exists, the name becomes
            // Maps_<stamp> (2), then Maps_<stamp> (3), until neither exists.
            while (Directory.Exists(CurrentBugReportsFullDir) || File.Exists(CurrentBugReportsFullDir + ".zip"))
            {
                CurrentBugFolder = string.Format("{0} ({1})", reportName, folderNumber++);
                CurrentBugReportsFullDir = Path.Combine(userBugReportsFullPath, CurrentBugFolder);
            }

            // Fixed here, before anything is written, so the zip name always matches the final
            // folder name.
            ReportPath = CurrentBugReportsFullDir + ".zip";

            // Created now because every later step writes into this folder.
            Directory.CreateDirectory(CurrentBugReportsFullDir);
        }

        /// <summary>
        /// Gets the location of the current bugreport
        /// </summary>
        public string CurrentBugReportsFullDir { get; set; }

        public string CurrentBugFolder { get; set; }

        /// <summary>
        /// CreatePaths must run first, since AddInformation and the copy step rely on the paths it
        /// sets. Sections are appended in call order, so reordering the calls reorders the text
        /// file. Exceptions from unguarded steps, such as CreatePaths, GetMapsInformation,
        /// GetSystemInformation or the zip save, propagate to the caller.
        /// </summary>
        public string Generate()
        {
            CreatePaths();

            string bugReportFileName = "BugReport.txt";

            // Create a bugreport text file
            bugReportFullPath = Path.Combine(CurrentBugReportsFullDir, bugReportFileName);

            var sb = new StringBuilder();
            // A fresh GUID for each report, so reports can be told apart even when folder names
            // repeat across machines.
            sb.AppendLine($"Bug id: {Guid.NewGuid()}");
            sb.AppendLine();
            sb.AppendLine("Description: " + description);
            AddInformation(sb.ToString());

            GetMapsInformation();
            GetSystemInformation();
            GetUserInformation();
            // Runs last, so its list of copied files follows the other sections and the copies
            // exist before zipping.
            ManageAdditionalFiles(CurrentBugReportsFullDir);

            using (var zip = new ZipFile())
            {
                // Adds the folder's contents at the root of the archive.
                zip.AddDirectory(CurrentBugReportsFullDir);
                // A negative threshold turns off the library's parallel deflate, so compression
                // runs on a single thread.
                zip.ParallelDeflateThreshold = -1;
                zip.Save(ReportPath);
            }

            // Recursive delete of the working folder; from here on only the zip at ReportPath
            // remains.
            Directory.Delete(CurrentBugReportsFullDir, true);

            return ReportPath;
        }

        public string ReportPath { get; private set; }

        /// <summary>
        /// Appends one section plus a line break to bugReportFullPath, creating the file on first
        /// use. If that fails, the field is repointed to a file of the same name in the logging
        /// service's log folder, and the error time and message are written there ahead of the
        /// section. Because the field stays changed, later sections also go to that file. A failure
        /// in this second write is not caught.
        /// </summary>
        private void AddInformation(string information)
        {
            try
            {
                using (StreamWriter sw = File.AppendText(bugReportFullPath))
                {
                    sw.WriteLine(information);
                }
            }
            catch (Exception ex)
            {
                var logDir = loggingService.LogLocation;
                bugReportFullPath = Path.Combine(logDir, Path.GetFileName(bugReportFullPath));

                using (StreamWriter sw = File.AppendText(bugReportFullPath))
                {
                    sw.WriteLine($"{DateTime.Now:yyyyMMddHHmmss} {ex.Message}");
                    sw.WriteLine(information);
                }
            }
        }

        /// <summary>
        /// Builds the listing in bugReportAdditionalFiles while each gathering step runs; the steps
        /// are held as a list of actions so that each one can fail on its own.
        /// </summary>
        private void ManageAdditionalFiles(string currentBugReportsFullDir)
        {
            StringBuilder bugReportAdditionalFiles = new StringBuilder();
            bugReportAdditionalFiles.AppendLine("Additional files:");

            try
            {
                var actions = new List<Action>();

                actions.Add(() =>
                {
                    // The helper writes the screenshots straight into the report folder and
                    // returns their saved paths, which are listed by file name.
                    var screenshots = ScreenShotHelper.SaveAndTakeAllScreensScreenShot(currentBugReportsFullDir);
                    foreach (var screenshot in screenshots)
                    {
                        bugReportAdditionalFiles.AppendLine($"\tScreenshot file: {Path.GetFileName(screenshot)}");
                    }
                });

                actions.Add(() =>
                {
                    // Copies every file in the application log folder; each name is listed even
                    // when its copy fails, and SafeCopy adds the error text.
                    DirectoryInfo di = new DirectoryInfo(loggingService.LogLocation);
                    foreach (var fi in di.GetFiles())
                    {
                        SafeCopy(bugReportAdditionalFiles, fi.FullName, Path.Combine(currentBugReportsFullDir, fi.Name));
                        bugReportAdditionalFiles.AppendLine($"\tInfra-Log file: {fi.Name}");
                    }
                });

                actions.Add(() =>
                {
                    // Project files are gathered only when both the application service and a
                    // current project exist; otherwise this step adds nothing.
                    if (perseusApplication != null && projectService.CurrentProject != null)
                    {
                        string projectLogFileName = ConfigurationManager.AppSettings["ProjectLogFileName"];
                        bugReportAdditionalFiles.AppendLine($"\tProject-Log file: {projectLogFileName}");
                        var sourceFile = Path.Combine(projectService.CurrentProject.FileSystemLocation, projectLogFileName);
                        SafeCopy(bugReportAdditionalFiles, sourceFile, Path.Combine(currentBugReportsFullDir, projectLogFileName));

                        string newProjectLogFileName = "NewProjectLog.log";
                        bugReportAdditionalFiles.AppendLine($"\tProject-Log file: {newProjectLogFileName}");
                        sourceFile = Path.Combine(projectService.CurrentProject.FileSystemLocation, newProjectLogFileName);
                        SafeCopy(bugReportAdditionalFiles, sourceFile, Path.Combine(currentBugReportsFullDir, newProjectLogFileName));

                        string semLogFileName = "SEMProjectLog.html";
                        sourceFile = Path.Combine(projectService.CurrentProject.FileSystemLocation, "PluginData", "SEM", semLogFileName);
                        // Unlike the other project files, this one is checked for existence first,
                        // so it is listed only when present.
                        if (File.Exists(sourceFile))
                        {
                            bugReportAdditionalFiles.AppendLine($"\tProject-Log file: {semLogFileName}");
                            SafeCopy(bugReportAdditionalFiles, sourceFile, Path.Combine(currentBugReportsFullDir, semLogFileName));
                        }

                        // The project data file name comes from project settings rather than being
                        // a fixed name.
                        var projectDataFilename = configurationService.GetSettings<IProjectSettings>().ProjectDataFilename;
                        bugReportAdditionalFiles.AppendLine($"\tProject file: {projectDataFilename}");
                        sourceFile = Path.Combine(projectService.CurrentProject.FileSystemLocation, projectDataFilename);
                        SafeCopy(bugReportAdditionalFiles, sourceFile, Path.Combine(currentBugReportsFullDir, projectDataFilename));
                    }
                });

                actions.Add(() =>
                {
                    var fileName = "Application.evtx";
                    bugReportAdditionalFiles.AppendLine($"\tApplication Event Log file: {fileName}");
                    // Copies the Windows Application event log from the system's event log folder.
                    var sourceFile = Path.Combine(@"C:\Windows\System32\winevt\Logs", fileName);
                    SafeCopy(bugReportAdditionalFiles, sourceFile, Path.Combine(currentBugReportsFullDir, fileName));
                });

                actions.Add(() =>
                {
                    // Four steps scan the current and older install folders for names containing
                    // Maps or Licensing; if a folder is missing, GetFiles throws, and the
                    // per-action catch records that.
                    DirectoryInfo di = new DirectoryInfo(InstallLogFolder);
                    foreach (var fi in di.GetFiles("*Maps*.log"))
                    {
                        SafeCopy(bugReportAdditionalFiles, fi.FullName, Path.Combine(currentBugReportsFullDir, fi.Name));
                        bugReportAdditionalFiles.AppendLine($"\tInstall-Log file: {fi.Name}");
                    }
                });

                actions.Add(() =>
                {
                    DirectoryInfo di = new DirectoryInfo(DeprecatedInstallLogFolder);
                    foreach (var fi in di.GetFiles("*Maps*.log"))
                    {
                        // File.Copy does not overwrite, so a name already copied from the current
                        // install folder fails here, and the error text is recorded instead.
                        SafeCopy(bugReportAdditionalFiles, fi.FullName, Path.Combine(currentBugReportsFullDir, fi.Name));
                        bugReportAdditionalFiles.AppendLine($"\tOld install-Log file: {fi.Name}");
                    }

                });

                actions.Add(() =>
                {
                    DirectoryInfo di = new DirectoryInfo(InstallLogFolder);
                    foreach (var fi in di.GetFiles("*Licensing*.log"))
                    {
                        SafeCopy(bugReportAdditionalFiles, fi.FullName, Path.Combine(currentBugReportsFullDir, fi.Name));
                        bugReportAdditionalFiles.AppendLine($"\tLicensing-Log file: {fi.Name}");
                    }

                });

                actions.Add(() =>
                {
                    DirectoryInfo di = new DirectoryInfo(DeprecatedInstallLogFolder);
                    foreach (var fi in di.GetFiles("*Licensing*.log"))
                    {
                        SafeCopy(bugReportAdditionalFiles, fi.FullName, Path.Combine(currentBugReportsFullDir, fi.Name));
                        bugReportAdditionalFiles.AppendLine($"\tOld licensing-Log file: {fi.Name}");
                    }
                });

                // Each action runs in its own try, so a failing step, e.g. a missing install
                // folder, stops only that step and the rest still run; the message is stamped
                // yyyyMMddHHmmss.
                foreach (var action in actions)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        bugReportAdditionalFiles.AppendLine($"{DateTime.Now:yyyyMMddHHmmss} {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures while the action list itself is being built.
                bugReportAdditionalFiles.AppendLine($"{DateTime.Now:yyyyMMddHHmmss} {ex.Message}");
            }
            finally
            {
                // Ensures the listing, including any recorded errors, is appended even when a step
                // failed.
                AddInformation(bugReportAdditionalFiles.ToString());
            }
        }

        /// <summary>
        /// Printing Maps version information
	    /// </summary>
        private void GetMapsInformation()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Maps information:");

            // Version of the assembly containing this class, paired with the bitness of the
            // running process rather than of the OS.
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            sb.AppendLine("\tMaps " + version + " " + (Environment.Is64BitProcess ? "x64" : "x86"));

            // Microscope details appear only when an active microscope manager exists. Plugin
            // lines are skipped if the container has no entry for its id, but connection state,
            // model and version are still written.
            if (perseusApplication?.ActiveMicroscopeManager != null)
            {
                var pluginFactory = perseusApplication.PluginContainer.GetPlugin(perseusApplication.ActiveMicroscopeManager.PluginGuid);

                if (pluginFactory != null)
                {
                    sb.AppendLine("\tPlugin Name: " + pluginFactory.DisplayName);
                    sb.AppendLine($"\tPlugin Version: {pluginFactory.Version}");
                    sb.AppendLine($"\tPlugin Id: {pluginFactory.PluginGuid}");
                }

                sb.AppendLine($"\tIsConnected: {perseusApplication.ActiveMicroscopeManager.IsConnected}");
                sb.AppendLine($"\tModel: {perseusApplication.ActiveMicroscopeManager.MicroscopeModel}");
                sb.AppendLine($"\tVersion: {perseusApplication.ActiveMicroscopeManager.MicroscopeVersion}");
            }

            // This method has no try block, so an exception from the services propagates out of
            // Generate.
            AddInformation(sb.ToString());
        }

        /// <summary>
        /// Printing user information for the bug report
        /// </summary>
        private void GetUserInformation()
        {
            var sb = new StringBuilder();
            sb.AppendLine("User information:");

            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                // Wraps the current Windows identity so that administrator membership can be
                // checked; the identity is disposed at the end of the try block.
                WindowsPrincipal principal = new WindowsPrincipal(identity);

                sb.AppendLine("\tUserName: " + Environment.UserName);
                sb.AppendLine("\tDomain: " + (Environment.UserDomainName));
                sb.AppendLine("\tAdministrator: " + (principal.IsInRole(WindowsBuiltInRole.Administrator) ? "Yes" : "No"));
            }
            catch (Exception ex)
            {
                // A failure is recorded as text, and the finally block still appends the section.
                sb.AppendLine($"{DateTime.Now:yyyyMMddHHmmss} {ex.Message}");
            }
            finally
            {
                AddInformation(sb.ToString());
            }
        }

        /// <summary>
        /// Printing system information for the bug report
        /// </summary>
        private void GetSystemInformation()
        {
            var sb = new StringBuilder();
            sb.AppendLine("System information:");

            sb.AppendLine("\tSystem: " + Environment.MachineName);

            // OS bitness is reported here, separately from the process bitness in the application
            // section.
            sb.AppendLine("\tOS: " + SystemInfo.GetOSFriendlyName() + " " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            sb.AppendLine($"\tLogical Processors: {Environment.ProcessorCount}");

            sb.AppendLine("\tPhysical Memory: " + SystemInfo.GetPhysicalMemoryFormatted());
            sb.AppendLine("\tPage File Size: " + SystemInfo.GetPagingFileSizeFormatted());

            //Process memory information
            sb.AppendLine();
            // Disposed when the method ends; the memory figures below are raw byte counts, and the
            // processor times are TimeSpan values.
            using var proc = Process.GetCurrentProcess();
            sb.AppendLine($"\tPhysical memory usage: {proc.WorkingSet64}"); // The amount of physical memory mapped to the process context.
            sb.AppendLine($"\tVirtualMemorySize64: {proc.VirtualMemorySize64}"); // The size of the process's virtual memory, in bytes.
            sb.AppendLine($"\tPrivateMemorySize64: {proc.PrivateMemorySize64}"); // The number of bytes allocated by the associated process that cannot be shared with other processes.
            sb.AppendLine($"\tPeak physical memory usage of the process: {proc.PeakWorkingSet64}");
            sb.AppendLine($"\tPeak virtual memory usage of the process: {proc.PeakVirtualMemorySize64}");

            // Some information about the current process
            sb.AppendLine();
            sb.AppendLine($"\tBase priority: {proc.BasePriority}"); // Base priority of this process
            sb.AppendLine($"\tPriority class: {proc.PriorityClass}");  // Priority class of this process
            sb.AppendLine($"\tUser processor time: {proc.UserProcessorTime}"); // Processor time spent in user mode
            sb.AppendLine($"\tPrivileged processor time: {proc.PrivilegedProcessorTime}"); // Processor time spent in privileged (kernel) mode
            sb.AppendLine($"\tTotal processor time: {proc.TotalProcessorTime}"); // Total processor time used by the process

            // Records the current culture and its decimal separator, which govern how numbers are
            // printed and parsed.
            sb.AppendLine("\tSystem culture: " + CultureInfo.CurrentCulture.DisplayName);
            sb.AppendLine("\tSystem decimal separator: " + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            AddInformation(sb.ToString());
        }

        /// <summary>
        /// Copies without overwriting, so an existing destination fails. Any exception is appended
        /// in full, with type and stack trace, to the given listing instead of being thrown.
        /// </summary>
        private void SafeCopy(StringBuilder errorReport, string source, string destination)
        {
            try
            {
                File.Copy(source, destination);
            }
            catch (Exception ex)
            {
                errorReport.AppendLine(ex.ToString());
            }
        }
    }
}
