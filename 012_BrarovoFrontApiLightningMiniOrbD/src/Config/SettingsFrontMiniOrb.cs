using System.Collections.Generic;

using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Config.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config
{
    /// <summary>
    /// Root of the display settings file; members marked IgnoreCheck are skipped by the settings
    /// check.
    /// </summary>
    public class SettingsFrontMiniOrb : ISettingsFrontMiniOrb
    {
        #region Публичные свойства

        [IgnoreCheck]
        public static string DefaultSettingsFile {
            get {
                // Default file name the settings are read from.
                return "SettingsFrontMiniOrb.xml";
            }
        }

        /// <summary>
        /// Created up front so FrontOrbSettings is not null when missing from the file.
        /// </summary>
        public FrontOrbSettings FrontOrbSettings { get; set; } = new FrontOrbSettings();
        
        public ExceptionSettings ExceptionSettings { get; set; }

        public Pipes Pipes { get; set; }

        public EventLogging EventLogging { get; set; }

        /// <summary>
        /// Departments the display serves; starts empty rather than null.
        /// </summary>
        public List<Department> DepartmentName { get; set; } = new List<Department>();

        #endregion
    }
    /// <summary>
    /// Window behaviour and display limits. Defaults apply when a value is absent; members marked
    /// IntMaxValue are capped at 4 digits or indexes.
    /// </summary>
    public class FrontOrbSettings
    {
        /// <summary>
        /// Показывать курсор.
        /// </summary>
        public bool ShowCursor { get; set; }
        /// <summary>
        /// Всегда поверх других окон.
        /// </summary>
        public bool AlwaysOnTop { get; set; }
        /// <summary>
        /// Время в секундах, через который окно МОП подравняется к заказу с номером создания 0.
        /// </summary>
        public int ManualResetTimeoutInSeconds { get; set; }
        /// <summary>
        /// Порог (в секундах) для желтого цвета на таймере (когда готовка заказа начинает затягиваться)
        /// </summary>
        public int WarningSeconds { get; set; } = 120;
        /// <summary>
        /// Включено ли диагностическое логирование.
        /// </summary>
        [IgnoreCheck]
        public bool DiagnosticModeEnabled { get; set; }
        /// <summary>
        /// Время в секундах, которое заказ удерживается в окне МОП после подравнивания к заказу с номером создания 0, если тайминг МОПа не учитывается.
        /// </summary>
        public int OrderDisplayDurationAfterResetInSeconds { get; set; }
        /// <summary>
        /// Количество отображаемых символов внутреннего номера.
        /// </summary>
        [IntMaxValue(4)]
        public int InternalNumberCount { get; set; } = 2;
        /// <summary>
        /// Количество отображаемых символов номера квитанции.
        /// </summary>
        [IntMaxValue(4)]
        public int ExternalNumberCount { get; set; } = 4;
        /// <summary>
        /// Количество отображаемых символов внешнего номера
        /// </summary>
        [IntMaxValue(4)]
        public int ExternalNumberCountMOP { get; set; }
        /// <summary>
        /// Полноэкранный режим
        /// </summary>
        [IgnoreCheck]
        public bool FullScreenEnabled { get; set; }
        /// <summary>
        /// Идентификатор экрана, на котором будет отображаться окно
        /// </summary>
        [IntMaxValue(4)]
        public int DesiredScreenIndex { get; set; }
        /// <summary>
        /// Debug switches, excluded from the settings check.
        /// </summary>
        [IgnoreCheck]
        public bool DebugOldOrdersError { get; set; }
        [IgnoreCheck]
        public int DebugOldOrdersErrorNumber { get; set; }
        /// <summary>
        /// Each prefix is limited to 2 characters.
        /// </summary>
        [StringMaxLength(2)]
        public List<DeliveryPrefix> DeliveryPrefix { get; set; } = new List<DeliveryPrefix>();

        /// <summary>
        /// Показывать заказы только с наличием стола или метки
        /// </summary>
        public bool ShowOrdersWithTagLocatorOrTable { get; set; }

        /// <summary>
        /// Максимальное время в еденицах измерения максимального времени приготовления блюд заказа, по прошедшему времени которого, плагин не отрелизован,
        /// выводится ошибка. Если не указано время, завершения операции нет, ошибка не выводится
        /// </summary>
        public int MaximalPluginNotAvaialableTime { get; set; } = 60;

        /// <summary>
        /// Сколько отображается сообщение об ошибке старых заказов
        /// </summary>
        public int OldOrdersMessageTimeout { get; set; } = 30;
    }

    /// <summary>
    /// Department entry; all its data comes from BaseInfo.
    /// </summary>
    public class Department : BaseInfo
    {
        public Department()
        {
        }
    }
}
