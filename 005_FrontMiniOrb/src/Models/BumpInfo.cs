/*
 * Carries a bump action: input type, button id and the target order, which
 * KvsAgentModel.SendAction turns into a bump input.
 */
namespace FrontMiniOrb.Models
{
    using FrontMiniOrb.Models.Interfaces;
    using FrontLightning.CommonMiniOrb.Enums;
    using Brarovo.Front.Api.Lightning.Domain.Constants;
    using System;

    public class BumpInfo : IBumpInfo
    {
        public InputType Type { get; set; }

        public IdOperations Id { get; set; }

        public Guid OrderId { get; set; }

        public bool IsAutoClear { get; set; }
    }
}
