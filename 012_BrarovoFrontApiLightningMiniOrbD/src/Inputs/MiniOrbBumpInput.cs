/*
 * Input carrying a bump request: the pressed button, which is Space unless set, and the target
 * order's Id, which is Guid.Empty unless set.
 */
using System;

using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Inputs;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Inputs
{
    public class MiniOrbBumpInput : Input
    {
        #region Public properties

        /// <summary>
        /// Id нажатой кнопки
        /// </summary>
        public IdOperations ButtonId = IdOperations.Space;

        /// <summary>
        /// Id орбера
        /// </summary>
        public Guid OrderId = Guid.Empty;

        #endregion
    }
}
