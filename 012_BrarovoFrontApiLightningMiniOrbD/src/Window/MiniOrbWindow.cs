using System.Collections.Generic;

using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Window;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Window
{
    /// <summary>
    /// State of the display window: the positions shown, plugin status, the old-orders error flags
    /// and paging.
    /// </summary>
    public class MiniOrbWindow : WindowBase
    {
        #region Свойства

        public List<MiniOrbPosition> MiniOrbPositions { get; set; }

        public PluginStatus PluginStatus { get; set; }

        /// <summary>
        /// Отображается ли окно с ошибкой старых заказов
        /// </summary>
        public bool ShowingOldOrdersError { get; set; }

        /// <summary>
        /// Отправка метода ввода с таймером, что бы скрыть окно ошибки
        /// </summary>
        public bool HidingErrorWithTimer { get; set; }

        #endregion
        public bool EnablePagination { get; set; }

        public int ActivePage { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public MiniOrbWindow()
        {
            // Starts with an empty list so callers can add positions without a null check.
            MiniOrbPositions = new List<MiniOrbPosition>();
        }
    }
}
