/*
 * Window input carrying only the pressed button id, which defaults to Space.
 */
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Inputs;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Inputs
{
    public class MiniOrbWindowInput : Input
    {
        #region Public properties

        /// <summary>
        /// Id нажатой кнопки
        /// </summary>
        public IdOperations ButtonId = IdOperations.Space;

        #endregion
    }
}
