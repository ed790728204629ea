/*
 * Line status toggle from the screen; SendAction sends its Id and Status as a change-line-status
 * input.
 */
using FrontLightning.Common.Enums;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.Models
{
    public class StatusInfo : IStatusInfo
    {
        public InputType Type { get; set; }
        public IdOperations Id { get; set; }
        public bool Status { get; set; }
    }
}
