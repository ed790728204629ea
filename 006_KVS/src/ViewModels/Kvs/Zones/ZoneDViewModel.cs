/*
 * Turns four button clicks of zone D into button-type input messages sent through the agent given
 * to the constructor, each click mapping to one IdOperations value. The view model otherwise
 * exposes only the recall button visibility, which is set to true at construction, and
 * ManualUpdate ignores the incoming window info.
 */
using ReactiveUI;
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using System;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using FrontLightning.Common.Enums;
using KVS.Models;

namespace KVS.ViewModels.Kvs.Zones
{
    /// <inheritdoc/>
    public class ZoneDViewModel : ReactiveObject, IZoneDViewModel
    {
        /// <summary>
        /// Текущий агент
        /// </summary>
        private IAgentModel currentAgent;

        /// <summary>
        /// Видимость повторного вызова
        /// </summary>
        private bool recallButtonVisible;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="agent">Агент</param>
        public ZoneDViewModel(IAgentModel agent)
        {
            currentAgent = agent;
            RecallButtonVisible = true;
        }

        /// <inheritdoc/>
        public bool RecallButtonVisible
        {
            get => recallButtonVisible;
            set => this.RaiseAndSetIfChanged(ref recallButtonVisible, value);
        }

        /// <inheritdoc/>
        public void LastHistoryButtonClick()
        {
            // The last-history button sends the REPEAT operation; the other clicks below likewise
            // send LEFT, RIGHT and ZOOM.
            SendAction(IdOperations.REPEAT);
        }

        /// <inheritdoc/>
        public void PreviousButtonClick()
        {
            SendAction(IdOperations.LEFT);
        }

        /// <inheritdoc/>
        public void NextButtonClick()
        {
            SendAction(IdOperations.RIGHT);
        }

        /// <inheritdoc/>
        public void ZoomButtonClick()
        {
            SendAction(IdOperations.ZOOM);
        }

        /// <summary>
        /// Отправка данных
        /// </summary>
        /// <param name="action">Действие</param>
        private void SendAction(IdOperations action)
        {
            // A fresh InputInfo is built for every click, so no message object is shared between
            // sends.
            IInputInfo model = new InputInfo();
            model.Id = action;
            model.Type = InputType.Button;
            currentAgent.SendAction(model);
        }

        /// <inheritdoc/>
        public void ManualUpdate(IWindowInfoBase window)
        {
        }
    }
}
