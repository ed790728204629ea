/*
 * Backs zone D's navigation buttons: each click method maps to one operation id and forwards it to
 * the agent as an InputInfo of type ActionWithId. RecallButtonVisible is the only bound state.
 */
using FrontLightning.Common.Models.Interfaces;
using KVS.Models;
using KVS.ViewModels.Interfaces.KvsLego;
using ReactiveUI;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.ViewModels.KvsLego.Zones
{
    /// <summary>
    /// Вью модель для зоны D Lego
    /// </summary>
    public class ZoneDLegoViewModel : ReactiveObject, IZoneDLegoViewModel
    {
        private IAgentModel currentAgent;

        public bool RecallButtonVisible
        {
            get => recallButtonVisible;
            set => this.RaiseAndSetIfChanged(ref recallButtonVisible, value);
        }

        private bool recallButtonVisible;

        public ZoneDLegoViewModel(IAgentModel agent)
        {
            currentAgent = agent;
            // The recall button starts visible, and nothing in this class hides it.
            RecallButtonVisible = true;
        }

        public void LastHistoryButtonClick() => SendAction(IdOperations.Recall);

        public void PreviousButtonClick() => SendAction(IdOperations.Previous);

        public void NextButtonClick() => SendAction(IdOperations.Next);

        public void ZoomButtonClick() => SendAction(IdOperations.ZoomScreen);

        /// <summary>
        /// Unlike zone C's SendAction, this sends only the id and type, with no status flag.
        /// </summary>
        private void SendAction(IdOperations action)
        {
            var info = new InputInfo()
            {
                Id = action,
                Type = FrontLightning.Common.Enums.InputType.ActionWithId
            };
            currentAgent.SendAction(info);
        }

        /// <summary>
        /// Has an empty body, so window updates change nothing in zone D.
        /// </summary>
        public void ManualUpdate(IWindowInfoBase window)
        {
        }
    }
}
