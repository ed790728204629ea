using System;

namespace Brarovo.Front.Api.LightningKVS.Models
{
    /// <summary>
    /// Ошибка статуса терминала балансировщика
    /// </summary>
    public class BalancerTerminalStatusException : Exception
    {
        /// <summary>
        /// Конструктор ошибки
        /// </summary>
        /// <param name="message">Сообщение</param>
        public BalancerTerminalStatusException(string message) : base(message)
        {
        }
    }
}
