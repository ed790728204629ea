/*
 * Connects an agent to the UI in both directions. When the agent raises a window, DataReceiver
 * turns it into a WindowInfo and raises Event. When the UI sends an action, SendAction turns it
 * into a domain Input and passes it to the agent. The constructor subscribes to the agent, LetsGo
 * starts it with an id, and Stop detaches the subscription. FrontSettings supplies the warning and
 * timeout values, with built-in defaults when it is null.
 */
namespace FrontMiniOrb.Models
{
    using FrontMiniOrb.Models.Interfaces;

    using FrontLightning.CommonMiniOrb.Communication.Interfaces;
    using FrontLightning.CommonMiniOrb.Configs;
    using FrontLightning.CommonMiniOrb.Enums;
    using FrontLightning.CommonMiniOrb.Models.Interfaces;

    using NLog;

    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.Domain.Inputs;
    using Brarovo.Front.Api.Lightning.Domain.Window;

    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Window;

    using System.Collections.Generic;
    using System.Linq;
    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Inputs;
    using FrontMiniOrb.Models.BussinesLogic;

    public class KvsAgentModel : IAgentModel
    {
        private readonly ILogger logger;

        public string Id { private get; set; }

        public IMiniOrbFrontLightnSettings FrontSettings { get; set; }

        public event IAgentModel.AgentModelEventHandler Event;

        public IAgent Agent { get; private set; }

        public KvsAgentModel(IAgent agent, IMiniOrbFrontLightnSettings frontSettings)
        {
            this.logger = LogManager.GetLogger("AgentModel");
            this.Id = string.Empty;
            this.FrontSettings = frontSettings;
            this.Agent = agent;
            // A no-op handler means Event can be invoked without a null check even when the UI has
            // not subscribed.
            this.Event = c => { };

            // This subscription lasts until Stop; without Stop the agent keeps a reference to this
            // model.
            this.Agent.Event += this.DataReceiver;
        }

        /// <summary>
        /// Raises Event for every window. A window that is not a MiniOrbWindow still produces an
        /// event, carrying only WindowInfo's constructor defaults, such as an empty Window name.
        /// </summary>
        public void DataReceiver(WindowBase window)
        {
            IWindowInfo info = new WindowInfo();

            if (window is MiniOrbWindow positionWindow)
            {
                info.TryCountLimit = window.RetriesCount;
                info.Window = "kvsParts";
                info.MiniOrbPosControlInfos = positionWindow.MiniOrbPositions
                    .Select(x =>
                    {
                        var pos = x;
                        // Each position gets the warning threshold from settings, or 120 seconds
                        // when FrontSettings is null.
                        return new MiniOrbPositionControlInfo(pos, FrontSettings?.MiniOrbWarningSeconds ?? 120);
                    }).ToArray();

                info.IsFullScreen = positionWindow.IsFullScreen;
                info.ExceptionMessage = positionWindow.ExceptionMessage;
                info.TryCount = positionWindow.TryCount;
                info.PluginStatus = this.FillPluginStatus(positionWindow.PluginStatus);
                info.ShowingOldOrdersError = positionWindow.ShowingOldOrdersError;
                info.ShowingErrorWithTimer = positionWindow.ShowingOldOrdersError;
                // Falls back to 30 when no settings are set.
                info.OldOrdersMessageTimeout = this.FrontSettings?.OldOrdersMessageTimeout ?? 30;
                info.HidingErrorWithTimer = positionWindow.HidingErrorWithTimer;
                info.EnablePagination = positionWindow.EnablePagination;
                info.ActivePage = positionWindow.ActivePage;

            }
            this.Event(info);
        }

        /// <summary>
        /// Returns null for a null plugin status; otherwise builds one ComponentStatusInfo per
        /// component, in the same order. Messages is the same array instance as the source, not a
        /// copy.
        /// </summary>
        private IPluginStatusInfo FillPluginStatus(PluginStatus kvsPartsPluginStatus)
        {
            IPluginStatusInfo status = null;
            if (kvsPartsPluginStatus != null)
            {
                status = new PluginStatusInfo();
                List<IComponentStatusInfo> componentStatuses = new List<IComponentStatusInfo>();
                foreach (var componentStatus in kvsPartsPluginStatus.ComponentStatuses)
                {
                    IComponentStatusInfo componentStatusInfo = new ComponentStatusInfo();
                    componentStatusInfo.Title = componentStatus.Title;
                    componentStatusInfo.Status = componentStatus.Status;
                    componentStatusInfo.Color = componentStatus.Color;
                    componentStatusInfo.Messages = componentStatus.Messages;
                    componentStatuses.Add(componentStatusInfo);
                }

                status.ComponentStatuses = componentStatuses.ToArray();
            }
            return status;
        }


        /// <summary>
        /// Only IInputInfo actions are mapped; anything else, and any type other than Bump, Close
        /// or ClickPosition, produces no input and is dropped.
        /// </summary>
        public void SendAction(object action)
        {
            logger.Info($"Get action {action?.GetType().Name}");
            IInputInfo act = action as IInputInfo;
            Input inp = null;
            if (act != null)
            {
                switch (act.Type)
                {
                    case InputType.Bump:
                        // A Bump needs the action to also be an IBumpInfo to supply OrderId; a
                        // bare IInputInfo with Bump type sends nothing.
                        if (action is IBumpInfo bformAct)
                        {
                            inp = new MiniOrbBumpInput
                            {
                                ButtonId = act.Id,
                                OrderId = bformAct.OrderId
                            };
                        }

                        break;
                    case InputType.Close:
                        inp = new GraphicClosing();
                        break;
                    case InputType.ClickPosition:
                        inp = new MiniOrbWindowInput
                        {
                            ButtonId = act.Id
                        };

                        break;
                }
            }

            if (inp != null)
            {
                // Sending only works when the agent is a MiniOrbBusinessLogic; for any other agent
                // the input is built but silently discarded.
                var brokerPage = Agent as MiniOrbBusinessLogic;
                if (brokerPage != null)
                {
                    logger.Info($"Get inp {inp.GetType().Name}");
                    brokerPage.Send(inp);
                }
            }
        }

        public void LetsGo(string argument)
        {
            // A null argument becomes an empty string before it is stored and passed to Start.
            this.Id = argument ?? string.Empty;
            this.Agent.Start(this.Id);
        }

        /// <summary>
        /// Only unsubscribes from the agent's events; the agent itself is not stopped here.
        /// </summary>
        public void Stop()
        {
            this.Agent.Event -= this.DataReceiver;
        }
    }
}
