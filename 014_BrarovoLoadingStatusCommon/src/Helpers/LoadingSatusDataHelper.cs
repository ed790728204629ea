using System.ComponentModel;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using LoadingStatus.Helpers.Enums.Attributes;

namespace LoadingStatus.Helpers
{
    public static class LoadingSatusDataHelper
    {
        /// <summary>
        /// The view form of a loading report: each step's title, status text and colour. A
        /// missing report gives an empty status, never null.
        /// </summary>
        public static PluginStatus FillPluginStatus(PluginStatusDto pluginStatusDto)
        {
            var result = new PluginStatus();
            foreach (var component in pluginStatusDto?.ComponentStatuses ?? new ComponentStatusDto[0])
            {
                var status = component.Status.GetAttributeOfType<StatusValueAttribute>();
                result.ComponentStatuses.Add(new ComponentStatus
                {
                    Title = component.Id.GetAttributeOfType<DescriptionAttribute>()?.Description,
                    Status = status?.Text,
                    Color = status?.Color,
                    Messages = component.Messages
                });
            }
            return result;
        }
    }
}
