using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using Brarovo.Front.Api.Lightning.Domain.Entities;

namespace KVS.Models.ControlInfos
{
    /// <summary>
    /// A display row for one item option or header in an order panel.
    /// </summary>
    public class ModificatorInfo : IModificatorInfo
    {
        /// <summary>
        /// Кол-во
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Картинка модификатора
        /// </summary>
        public string ImageMod { get; set; } = string.Empty;
        /// <summary>
        /// Информация о модификаторе в виде строки
        /// </summary>
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Является ли поле заголовком
        /// </summary>
        public bool IsHeader { get; set; }
        /// <summary>
        /// Удалить
        /// </summary>
        public bool IsDelete { get; set; }
        /// <summary>
        /// Является ли поле основным модификатором
        /// </summary>
        public bool IsMainModificator { get; set; }
        /// <summary>
        /// Цвет группы
        /// </summary>
        public string GroupColor { get; set; } = string.Empty;

        /// <summary>
        /// Starts at 30 until the layout sets another size.
        /// </summary>
        public double FontSize { get; set; } = 30;

        public bool IsDefault { get; set; }

        public bool IsEmpty { get; set; }
        /// <summary>
        /// Увеличить количество
        /// </summary>
        public bool IsStatusUp { get; set; }
        /// <summary>
        /// Уменьшить количество
        /// </summary>
        public bool IsStatusDown { get; set; }
        /// <summary>
        /// Положение данных для отображения справа или слева
        /// </summary>
        public bool IsVisibleRightRow { get; set; }
        /// <summary>
        /// Если кол-во не равно 1 то значение отображается
        /// </summary>
        public bool IsVisibleModifierAmount { get; set; }
    }
}
