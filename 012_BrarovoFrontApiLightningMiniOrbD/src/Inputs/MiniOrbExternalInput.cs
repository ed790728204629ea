/*
 * Input carrying only the pressed button. buttonId has no initializer, so it starts at the enum's
 * zero value.
 */
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Inputs;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Inputs
{
    public class MiniOrbExternalInput : Input
    {
        #region Public properties

        /// <summary>
        /// Id нажатой кнопки
        /// </summary>
        public IdOperations buttonId
        {
            set; get;
        }

        #endregion
    }
}
