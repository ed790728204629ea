using KVS.Models.Interfaces;

namespace KVS.Models
{
    /// <summary>
    /// Информация о зумировании окна
    /// </summary>
    public class ZoomInfo : IZoomInfo
    {
        /// <summary>
        /// Кол-во панелей в окне с КВС
        /// </summary>
        public int Columns { get; set; }
        /// <summary>
        /// Максимальное кол-во строк в панели
        /// </summary>
        public int Rows { get; set; }
    }
}
