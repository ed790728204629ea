using ReactiveUI;
using System;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB;
using FrontMiniOrb.Models;
using FrontMiniOrb.Models.Interfaces;

namespace FrontMiniOrb.ViewModels.MiniORB
{

    /// <summary>
    /// Сводка:
    ///     Вью модель отвечает за обновление состояния грида, пока в слое Представления - за отрисовку однажды созданных диаграмм
    ///     и "небольшое обновление тех, что имеют вывод данных в динамике"
    /// </summary>
    public class MiniOrbStyleViewModel : ReactiveObject, IMiniOrbStyleViewModel
    {
        #region Properties

        /// <summary>
        /// Время последнего обновления грида; при записи того же значения уведомление не
        /// отправляется.
        /// </summary>
        private DateTime updatedGrid;
        public DateTime UpdatedGrid
        {
            get => updatedGrid;
            set => this.RaiseAndSetIfChanged(ref updatedGrid, value);
        }

        /// <summary>
        /// Пока значение не задано, экран считается полноэкранным.
        /// </summary>
        private bool? isFullScreen;
        public bool IsFullScreen
        {
            get => isFullScreen ?? true;
            set => this.RaiseAndSetIfChanged(ref isFullScreen, value);
        }

        #endregion

        /// <summary> Вызывается после обновления модели (удаления старых заказов) и может вызываться в любом потоке </summary>
        public void ManualUpdate(IWindowInfo? window)
        {
            if (window != null)
            {
                IsFullScreen = window.IsFullScreen;
            }
        }

        /// <summary>
        /// Окна, не являющиеся IWindowInfo, приходят как null и не меняют состояние.
        /// </summary>
        public void ManualUpdate(IWindowInfoBase window)
        {
           ManualUpdate(window as IWindowInfo);
        }
    }
}
