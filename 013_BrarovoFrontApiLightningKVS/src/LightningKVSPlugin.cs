/*
 * Hosts the KVS plugin for the front application: the constructor reads settings from a "Par"
 * folder beside the assembly, logs a version and host line, and then either sets up logging and
 * the message pipeline or asks the host to shut down. ReadSettings must run first, because every
 * later step reads settingsPlugin. When enabled, NLog is configured from NLog.config beside the
 * assembly, the native SQLite library is loaded on Windows, and a MessageProcessor is built with
 * the chosen event-log helper. Dispose releases that processor and then kills any running process
 * whose name contains the UI process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NLog;
using NLog.Config;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Logging;
using Brarovo.Front.Api.LightningKVS.Pipeline;
using Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite;

namespace Brarovo.Front.Api.LightningKVS
{
    [PluginLicenseModuleId(21051601)]
    public sealed class LightningKVSPlugin : IFrontPlugin, IDisposable
    {
        private ISettingsKvs settingsPlugin;
        private readonly MessageProcessor messageProcessor;
        /// <summary>
        /// Default helper writing to the "Application" source and journal with a null logger;
        /// ReadSettings reports through it because the configured helper can only be built once
        /// settings exist.
        /// </summary>
        private readonly IEventViewerHelper eventViewerHelper = new EventViewerHelper(null, "Application", "Application", false);

        public LightningKVSPlugin()
        {
            ReadSettings();

            GetHeadInfo();

            PluginContext.Log.Info($"Check plugin is enabled: pluginEnabled = \"{settingsPlugin.PluginSettings.PluginEnabled}\"");
            
            // When this is false, messageProcessor is never assigned and stays null, which Dispose
            // handles with a null-conditional call.
            if (settingsPlugin.PluginSettings.PluginEnabled)
            {
                var currentFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Throws if the assembly location has no directory part, which stops construction.
                LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException(), "NLog.config"));
                if (OperatingSystem.IsWindows())
                {
                    // Elsewhere the SQLite package loads its native library by itself.
                    NativeSqliteLoader.LoadNativeLibrary(currentFolderPath);
                }

                var logger = new Log("LightningKvsPlugin", "UserInputsKVS");
                if (settingsPlugin.EventLogging != null)
                {
                    // Replaces the default helper; a readonly field may still be reassigned inside
                    // the constructor.
                    eventViewerHelper = new EventViewerHelper(logger.CurrentLogger, settingsPlugin.EventLogging.SourceName, settingsPlugin.EventLogging.JournalName, settingsPlugin.EventLogging.DebugEventLogging);
                }

                // Receives the final helper, so its event-log output follows the configured source
                // and journal when EventLogging is present.
                messageProcessor = new MessageProcessor(settingsPlugin, eventViewerHelper, logger);

                PluginContext.Log.Info("init plugin end");
            }
            else
            {
                PluginContext.Log.Warn("Plugin is disabled");
                PluginContext.Shutdown("Autostart disabled");
            }
        }

        private void ReadSettings()
        {
            var currentFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            var pathSettings = Path.Combine(currentFolderPath, "Par");

            PluginContext.Log.Info("pathSettings = " + pathSettings);
            // Creates the folder so a first run without it does not fail here; a missing settings
            // file is then reported by the catch below.
            if (!Directory.Exists(pathSettings))
            {
                Directory.CreateDirectory(pathSettings);
            }
            settingsPlugin = new SettingsKvs();
            // Any read failure is logged and swallowed, so construction goes on with the
            // SettingsKvs instance as its constructor or the partial read left it.
            try
            {
                SettingsReader.Read<ISettingsKvs>(
                    Path.Combine(
                        pathSettings, SettingsKvs.DefaultSettingsFile), 
                    settingsPlugin
                );
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                if (e is FileNotFoundException fnfe)
                {
                    eventViewerHelper.WriteError("Не найден файл по пути " + fnfe.Message);
                }
                else
                {
                    eventViewerHelper.WriteError(e.Message);
                }
            }
        }

        public void Dispose()
        {
            messageProcessor?.Dispose();
            // Runs even when the plugin was disabled, so a leftover UI process is cleaned up in
            // either case.
            FindAndKillExistingProcessByName(SettingsKvs.DefaultUIProcessName);

        }

        private void GetHeadInfo()
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string ipAddress = string.Empty;
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = ip.ToString();
                }
            }

            string workstationName = Environment.MachineName;
            var programTitle = $"v{version} (ip={ipAddress}) (ws={workstationName})";

            PluginContext.Log.Info($"ProgramTitle = {programTitle}");
        }
        
        private void FindAndKillExistingProcessByName(string processName)
        {
            // Starts as an empty array so the finally block still works if GetProcesses throws.
            Process[] allProcesses = new Process[0];
            try
            {
                allProcesses = Process.GetProcesses();
                // Substring match, so a name such as "Ui" also catches "UiHelper"; every match is
                // killed.
                List<Process> processes = allProcesses.Where(p => p.ProcessName.Contains(processName)).ToList();
                if (processes is null || !processes.Any())
                {
                    return;
                }

                foreach (Process process in processes)
                {
                    try
                    {
                        process.Kill();
                        // Waits up to 10 seconds per process; a timeout only logs false and the
                        // loop moves on.
                        bool exited = process.WaitForExit(10000);
                        PluginContext.Log.Info($"result kill process {exited}");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"LightningEProdPlugin:{nameof(FindAndKillExistingProcessByName)}. Failed to kill process {processName}.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"LightningEProdPlugin:{nameof(FindAndKillExistingProcessByName)}. Failed to kill process {processName}.", ex);
            }
            finally
            {
                // Disposes every Process object returned by GetProcesses, not just the matched
                // ones, to release their handles.
                foreach (Process p in allProcesses)
                {
                    p.Dispose();
                }
            }
        }
    }
}
