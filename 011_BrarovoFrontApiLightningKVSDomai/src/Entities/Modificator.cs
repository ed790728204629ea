using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// One display line in an order, either a dish or one of its modifiers. The string fields
    /// default to empty, not null.
    /// </summary>
    public class Modificator
    {
        public string Title { get; set; } = string.Empty;

        public Guid? Id { get; set; }

        public DateTime PrintTime { get; set; }

        /// <summary>
        /// The amount is an integer here, while ModifierInfo holds a decimal.
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// Признак что модификатор является заголовком
        /// </summary>
        public bool IsHeader { get; set; }

        /// <summary>
        /// Признак что модификатор является признаком блюда
        /// </summary>
        public bool IsMainModificator { get; set; }

        public string GroupColor { get; set; } = string.Empty;

        public bool IsDelete { get; set; }

        public bool IsStatusUp { get; set; }

        public bool IsStatusDown { get; set; }

        public string ModifierType { get; set; } = string.Empty;

        /// <summary>
        /// Флаг, определяющий, показывать ли модификатор в правой колонке.
        /// </summary>
        public bool IsVisibleRightRow { get; set; }

        /// <summary>
        /// Цвет модификатора.
        /// </summary>
        public string ImageMod { get; set; }

        /// <summary>
        /// Является продуктом, который отвечает за статус галочка/ошибка (для End-user kpn)
        /// </summary>
        public bool IsDown { get; set; }
    }
}
