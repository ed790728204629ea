/*
 * Validates the front's XML settings file for a given name and reports the result as a
 * SettingsCheckerStatus. Short user-facing messages go to ErrorMessages or WarningMessages, while
 * ErrorEventLog gets longer entries that include the full file path. The status is valid only when
 * no error messages were collected.
 */
namespace FrontMiniOrb.Models.LoadingStatus.Services
{
    using System.Linq;

    using Brarovo.Front.Api.Lightning.Domain.Config;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.Domain.Helpers;

    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config;

    using System;
    using System.IO;

    public static class SettingsServices
    {
        public static SettingsCheckerStatus Check(string kvsName)
        {
            var status = new SettingsCheckerStatus();
            status.ErrorMessages = new System.Collections.Generic.List<string>();
            status.ErrorEventLog = new System.Collections.Generic.List<string>();
            var settings = new SettingsFrontMiniOrb();
            CheckFile(status, settings, SettingsFrontMiniOrb.DefaultSettingsFile, kvsName);

            // Set after CheckFile, so it overrides what CheckFile set; any error message,
            // including a warning moved into errors, makes the status invalid.
            status.IsValide = !status.ErrorMessages.Any();

            return status;
        }

        private static void CheckFile(SettingsCheckerStatus status, SettingsFrontMiniOrb settings, string defaultSettingsFile, string kvsName)
        {
            // The file is looked for at PathToPar, then the given name, then the file name.
            var filePath = Path.Combine(Config.PathToPar, kvsName, defaultSettingsFile);
            if (File.Exists(filePath))
            {
                try
                {
                    var xDoc = SettingsReader.Read(filePath, settings);
                    // Parameters are checked against the first SettingsFrontMiniOrb element in the
                    // document.
                    var errors = SettingsReader.CheckAllParametersInXmlBySettings(settings.GetType(), xDoc.GetElementsByTagName(nameof(SettingsFrontMiniOrb)).Item(0), defaultSettingsFile);

                    // Every error is logged with the full path, even when users see only a
                    // summary.
                    foreach (var error in errors.Errors)
                    {
                        status.ErrorEventLog.Add($"{error} Полный путь к файлу {filePath}");
                    }

                    // Two or more errors collapse into one summary message; zero or one error is
                    // added as-is. Example: 3 errors give one user message and 3 log entries.
                    if (errors.Errors.Count > 1)
                    {
                        status.ErrorMessages.Add($"Некорректное значение нескольких параметров в файле конфигурации {defaultSettingsFile}");
                    }
                    else
                    {

                        status.ErrorMessages.AddRange(errors.Errors);
                    }





                    if (!errors.Warnings.Any())
                    {
                        return;
                    }
                    // With errors present, warnings are also treated as errors. Example: 3 errors
                    // and 2 warnings give 3 user messages (summary plus 2 warnings) and 5 log
                    // entries.
                    if (errors.Errors.Any())
                    {
                        status.ErrorMessages.AddRange(errors.Warnings);
                        errors.Warnings.ForEach(warning =>
                        {
                            status.ErrorEventLog.Add($"{warning} Полный путь к файлу {filePath}");
                        });
                        return;
                    }

                    // Warnings without errors leave the file valid but flagged as a warning.
                    status.IsValide = true;
                    status.IsWarning = true;
                    status.WarningMessages.AddRange(errors.Warnings);

                }
                catch (Exception ex)
                {
                    // Any read or parse failure gives one generic user message; the log gets the
                    // exception text plus the full path.
                    status.ErrorMessages.Add($"Невалидный файл конфигурации {defaultSettingsFile} для {kvsName}.");
                    status.ErrorEventLog.Add(ex.Message);
                    status.ErrorEventLog.Add($"Невалидный файл конфигурации {defaultSettingsFile} для {kvsName}. Полный путь к файлу {filePath}");
                }

                return;
            }
            // Reached only when the file does not exist.
            status.ErrorMessages.Add($"Отсутствует файл конфигурации {defaultSettingsFile} для {kvsName}.");
            status.ErrorEventLog.Add($"Отсутствует файл конфигурации {defaultSettingsFile} для {kvsName}. Полный путь к файлу {filePath}");
        }
    }


}
