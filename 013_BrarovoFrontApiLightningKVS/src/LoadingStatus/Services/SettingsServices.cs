/*
 * Checks the plugin's settings file in the Par folder next to the executing assembly and returns a
 * SettingsCheckerStatus. The file is read into a new SettingsKvs, and its SettingsKvs element is
 * checked. The errors and warnings found are turned into short messages and into event-log
 * entries. A missing file, a read or check exception, or any other exception becomes an error.
 * IsValide ends true only when no error message was added.
 */
namespace Brarovo.Front.Api.LightningKVS.LoadingStatus.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Brarovo.Front.Api.Lightning.Domain.Config;
    using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.Domain.Helpers;

    public static class SettingsServices
    {
        public static SettingsCheckerStatus Check()
        {
            var status = new SettingsCheckerStatus
            {
                ErrorMessages = new List<string>(),
                ErrorEventLog = new List<string>()
            };

            // The path is built outside the try blocks, so an exception here is not turned into a
            // status.
            var settingsFile = Path.Combine(
                Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Par"),
                SettingsKvs.DefaultSettingsFile);

            try
            {
                if (File.Exists(settingsFile))
                {
                    try
                    {
                        ISettingsKvs settingsKvs = new SettingsKvs();

                        var xdoc = SettingsReader.Read(settingsFile, settingsKvs);

                        var validateResult = SettingsReader.CheckAllParametersInXmlBySettings(settingsKvs.GetType(),
                      xdoc.GetElementsByTagName(nameof(SettingsKvs)).Item(0), SettingsKvs.DefaultSettingsFile);

                        // Every error goes to the event log with the full path, however many there
                        // are.
                        foreach (var error in validateResult.Errors)
                        {
                            status.ErrorEventLog.Add(error + "  Полный путь к файлу " + settingsFile);
                        }

                        // For example, three errors give three event-log entries but one generic
                        // message; zero or one error is copied as it is.
                        if (validateResult.Errors.Count() > 1)
                        {
                            status.ErrorMessages.Add("Некорректное значение нескольких параметров в файле конфигурации " + SettingsKvs.DefaultSettingsFile);
                        }
                        else
                        {
                            status.ErrorMessages.AddRange(validateResult.Errors);
                        }

                        var isCriticalWarning = false;
                        // Warnings that come with at least one error are added as error messages.
                        // For example, one error and two warnings give three messages and IsValide
                        // false.
                        if (validateResult.Warnings.Any() && validateResult.Errors.Any())
                        {
                            isCriticalWarning = true;
                            status.ErrorMessages.AddRange(validateResult.Warnings);

                            validateResult.Warnings.ForEach(warning =>
                            {
                                status.ErrorEventLog.Add(warning + " Полный путь к файлу " + SettingsKvs.DefaultSettingsFile);
                            });
                        }

                        // Warnings with no errors return early: the status is valid with IsWarning
                        // set, and the final IsValide step is skipped.
                        if (isCriticalWarning == false && validateResult.Warnings.Any())
                        {
                            status.IsValide = true;
                            status.IsWarning = true;
                            status.WarningMessages.AddRange(validateResult.Warnings);
                            return status;
                        }
                    }
                    catch (Exception e)
                    {
                        // Reached when reading or checking throws. The short message names the
                        // file and the assembly; the exception text and the full path go only to
                        // the event log.
                        status.ErrorMessages.Add("Невалидный файл конфигурации " + SettingsKvs.DefaultSettingsFile +
                            " для плагина " + Assembly.GetExecutingAssembly().GetName().Name + ".");
                        status.ErrorEventLog.Add(e.Message);
                        status.ErrorEventLog.Add("Невалидный файл конфигурации " + SettingsKvs.DefaultSettingsFile +
                            " для плагина " + Assembly.GetExecutingAssembly().GetName().Name + ". Полный путь к файлу " + settingsFile);
                    }
                }
                else
                {
                    status.ErrorMessages.Add("Отсутствует файл конфигурации " + SettingsKvs.DefaultSettingsFile
                        + " для плагина " + Assembly.GetExecutingAssembly().GetName().Name + ".");
                    status.ErrorEventLog.Add("Отсутствует файл конфигурации " + SettingsKvs.DefaultSettingsFile
                        + " для плагина " + Assembly.GetExecutingAssembly().GetName().Name + ". Полный путь к файлу " + settingsFile);
                }
            }
            catch (Exception e)
            {
                // Any other exception puts its message into both lists.
                status.ErrorMessages.Add(e.Message);
                status.ErrorEventLog.Add(e.Message);
            }

            // With no errors and no warnings, the status is valid and both lists stay empty.
            status.IsValide = !status.ErrorMessages.Any();
            return status;
        }
    }
}
