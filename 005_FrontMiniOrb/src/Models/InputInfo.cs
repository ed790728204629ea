/*
 * Describes a plain user input as a type plus button id.
 */
namespace FrontMiniOrb.Models
{
    using FrontLightning.CommonMiniOrb.Enums;
    using FrontLightning.CommonMiniOrb.Models.Interfaces;
    using Brarovo.Front.Api.Lightning.Domain.Constants;


    public class InputInfo : IInputInfo
    {
        /// <summary>
        /// The defaults (Button type, ButtonClose id) match none of the types SendAction handles,
        /// so a default instance sends nothing.
        /// </summary>
        public InputInfo()
        {
            this.Id = IdOperations.ButtonClose;
            this.Type = InputType.Button;
        }

        public InputType Type { get; set; }

        public IdOperations Id { get; set; }
    }
}
