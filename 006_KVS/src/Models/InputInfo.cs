/*
 * Generic screen input with a type and an operation id; a new instance defaults to InputType.None
 * with OpenSettings as its operation id.
 */
using FrontLightning.Common.Enums;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.Models
{
    public class InputInfo : IInputInfo
    {
        public InputType Type { get; set; }
        public IdOperations Id { get; set; }

        public InputInfo()
        {
            Id = IdOperations.OpenSettings;
            Type = InputType.None;
        }
    }
}
