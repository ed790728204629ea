using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.LightningKVS.Models;
using LoadingStatus.Helpers.Enums.Attributes;
using System.ComponentModel;

namespace Brarovo.Front.Api.LightningKVS.Models
{
    /// <summary>
    /// Вспомогательный класс для создания <see cref="TerminalLoadingStatus"/>
    /// </summary>
    public static class TerminalLoadingStatusHelper
    {
        /// <summary>
        /// Создает список <see cref="TerminalLoadingStatus">статусов загрузки терминала</see> из статусов компонентов загрузки
        /// </summary>
        /// <param name="statuses">Список статусов загрузки компонентов для создания статусов загрузки терминала</param>
        /// <returns>Список статусов загрузки терминала</returns>
        public static List<TerminalLoadingStatus> GetTerminalLoadingStatus(this PluginStatusDto statuses)
        {
            var result = new List<TerminalLoadingStatus>();
            // A missing report or component list gives an empty list, not null, so callers can
            // iterate without checking.
            if (statuses == null || statuses.ComponentStatuses == null)
            {
                return result;
            }
            // One entry is added per component, in the plugin's order, so the terminal list keeps
            // that order and any duplicate ids.
            foreach (var lightningStatus in statuses.ComponentStatuses)
            {
                // The state's text and colour come from its StatusValue attribute and the display
                // name from the id's Description attribute, so each enum value needs the matching
                // attribute.
                var status = lightningStatus.Status.GetAttributeOfType<StatusValueAttribute>();
                var component = lightningStatus.Id.GetAttributeOfType<DescriptionAttribute>();
                result.Add(new TerminalLoadingStatus
                {
                    Message = lightningStatus.Messages.ToArray(),
                    StepColor = status.Color,
                    StepName = component.Description,
                    StepText = status.Text
                });
            }
            return result;
        }
    }
}
