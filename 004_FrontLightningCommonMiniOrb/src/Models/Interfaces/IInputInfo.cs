/*
 * Pairs an InputType with an IdOperations identifier for one input.
 */
using FrontLightning.CommonMiniOrb.Enums;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace FrontLightning.CommonMiniOrb.Models.Interfaces;

public interface IInputInfo
{
    InputType Type { get; set; }
    IdOperations Id { get; set; }
}
