/*
 * Checks the two KVS configuration files for one KVS name and collects the result in a
 * SettingsCheckerStatus. Check runs CheckFile for the front settings file and then for the COM
 * settings file. Both checks always run, so messages from both files add up in that order.
 * CheckFile builds the path, reads the XML into the settings object, checks its parameters against
 * the settings type and sorts the findings into user messages, event-log entries and warnings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;

namespace KVS.Models.LoadingStatus.Services
{
    /// <summary>
    /// Проверить файлы конфигурации плагина.
    /// </summary>
    public static class SettingsServices
    {
        /// <summary>
        /// Метод проверки сразу всех файлов конфигурации плагина KVS
        /// </summary>
        /// <param name="kvsName"></param>
        /// <returns></returns>
        public static SettingsCheckerStatus Check(string kvsName)
        {
            SettingsCheckerStatus res = new SettingsCheckerStatus() { ErrorMessages = new List<string>(), ErrorEventLog = new List<string>() };

            ISettingsFrontKvs settings = new SettingsFrontKvs();
            res.CheckFile(settings, SettingsFrontKvs.DefaultSettingsFile, kvsName);

            ISettingsComKVS settingsComKVS = new SettingsComKVS();
            res.CheckFile(settingsComKVS, SettingsComKVS.DefaultSettingsFile, kvsName);


            // Replaces any IsValide value set inside CheckFile. The result is valid only when
            // neither file added an error message, so a file with only warnings still gives an
            // invalid result if the other file failed.
            res.IsValide = !res.ErrorMessages.Any();

            return res;
        }
        private static void CheckFile<T>(
        this SettingsCheckerStatus status,
            T settings, string defaultSettingsFile, string kvsName)
            where T : ISettings
        {
            // The file is looked up under Config.PathToPar in a folder named after the KVS. A
            // missing file adds one message and one event-log entry with the full path.
            var filePath = Path.Combine(Config.PathToPar, kvsName, defaultSettingsFile);
            if (File.Exists(filePath))
            {
                try
                {
                    var doc = SettingsReader.Read(filePath, settings);
                    var str = "";
                    // The XML element name is chosen by type: SettingsFrontKvs for that class and
                    // SettingsComKVS for any other settings type.
                    if (settings is SettingsFrontKvs)
                    {
                        str = "SettingsFrontKvs";
                    }
                    else
                    {
                        str = "SettingsComKVS";
                    }
                    var checker = SettingsReader.CheckAllParametersInXmlBySettings(settings.GetType(), doc.GetElementsByTagName(str).Item(0), defaultSettingsFile);

                    // Every error goes to the event log with the full path. The user list gets a
                    // single error as it is, or one summary line for two or more errors. For
                    // example, three errors give three event-log entries and one message.
                    foreach (var error in checker.Errors)
                    {
                        status.ErrorEventLog.Add(error + " Полный путь к файлу " + filePath);
                    }

                    // Если одновременно есть некорректные значения нескольких параметров - просто упоминаем об этом, не вдаваясь в подробности
                    if (checker.Errors.Count > 1)
                    {
                        status.ErrorMessages.Add("Некорректное значение нескольких параметров в файле конфигурации " + defaultSettingsFile);
                    }
                    else
                        status.ErrorMessages.AddRange(checker.Errors);


                    // With no warnings, nothing more is added. When errors are also present,
                    // warnings are added to the error messages and the event log; otherwise they
                    // are kept only as warning messages.
                    if (!checker.Warnings.Any())
                        return;

                    // В первую очередь добавляем ошибки (в начало общего списка), затем предупреждения
                    if (checker.Errors.Any())
                    {
                        status.ErrorMessages.AddRange(checker.Warnings);

                        // Все предупреждения пишем в таблицу событий
                        checker.Warnings.ForEach(warning =>
                        {
                            status.ErrorEventLog.Add(warning + " Полный путь к файлу " + filePath);
                        });
                    }
                    else
                    // Если в процессе проверки получились только предупреждения - установим соответствующие флаги,
                    // но в список Errors добавлять ничего не будем. Программа может запуститься.
                    {
                        status.IsValide = true;
                        status.IsWarning = true;
                        status.WarningMessages.AddRange(checker.Warnings);
                    }

                }
                catch (System.Exception e)
                {
                    // Any exception while reading or checking, even after some entries were
                    // already added, adds a generic invalid-file message. It also adds the
                    // exception text and the full path to the event log.
                    status.ErrorMessages.Add($"Невалидный файл конфигурации {defaultSettingsFile} для {kvsName}.");
                    status.ErrorEventLog.Add(e.Message);
                    status.ErrorEventLog.Add($"Невалидный файл конфигурации {defaultSettingsFile} для {kvsName}. Полный путь к файлу {filePath}");
                }
            }
            else
            {
                status.ErrorMessages.Add($"Отсутствует файл конфигурации {defaultSettingsFile} для {kvsName}.");
                status.ErrorEventLog.Add($"Отсутствует файл конфигурации {defaultSettingsFile} для {kvsName}. Полный путь к файлу {filePath}");
            }
        }
    }
}
