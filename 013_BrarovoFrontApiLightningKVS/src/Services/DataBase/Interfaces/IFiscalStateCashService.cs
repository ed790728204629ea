namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces
{
    using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

    /// <summary>
    /// Сервис для хранения информации о состоянии бизнес-дня
    /// </summary>
    public interface IFiscalStateCashService
    {
        /// <summary>
        /// Обновление состояния бизнес-дня
        /// </summary>
        /// <param name="state">Интерфейс состояния бизнес-дня</param>
        void Update(FiscalState state);

        /// <summary>
        /// Состояния бизнес-дня
        /// </summary>
        FiscalState State { get; }

        /// <summary>
        /// Очистить данные
        /// </summary>
        void ClearData();
    }
}
