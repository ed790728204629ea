/*
 * Maps component states to transfer DTOs and decides whether a checker's components are in error.
 * IsHaveErrorCheckerStatesWithoutOrders first checks the settings plugin. If the plugin is in
 * Error, it copies that plugin's messages as warnings onto four named components and reports an
 * error. Otherwise it scans the checker's states for errors, flags a routing error through its out
 * parameter, and may move a waiting order-receiving component to Warning.
 */
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.LoadingStatus.Common.Helpers
{
    public static class ComponentDefinitionStateHelper
    {
        public static PluginStatusDto FillPluginStatusDto(IComponentDefinitionState[] componentStates)
        {
            // When the array is empty the result is null rather than a DTO with an empty list, so
            // callers must handle null.
            PluginStatusDto status = null;
            if (componentStates.Length > 0)
            {
                status = new PluginStatusDto();
                var state = new List<ComponentStatusDto>();
                foreach (var componentState in componentStates)
                {
                    var result = FillComponentStatusDto(componentState);
                    state.Add(result);
                }
                status.ComponentStatuses = state.ToArray();
            }
            return status;
        }

        public static ComponentStatusDto FillComponentStatusDto(IComponentDefinitionState componentStates)
        {
            var state = new ComponentStatusDto();
            state.Id = componentStates.Id;
            // Only the array reference is copied, so the DTO and the state share the same messages
            // array.
            state.Messages = componentStates.Messages;
            state.Status = componentStates.Status;
            return state;
        }

        /// <summary>
        /// Returns true on a settings-plugin error or on any Error among components other than
        /// ReceivingAggregatorOrders. isErrorRouting is true only when OrderRouting is found in
        /// Error.
        /// </summary>
        public static Boolean IsHaveErrorCheckerStatesWithoutOrders(IComponentChecker<IComponentDefinitionState> kvsChecker, IComponentDefinitionState settingsPluginState, out bool isErrorRouting)
        {
            isErrorRouting = false;
            // A null settings state gives null through ?., which is not Status.Error, so the
            // method falls through to the component scan.
            if (settingsPluginState?.Status == Status.Error)
            {
                // Each component is set to Warning only if it is not already Warning, so a
                // component already in Warning keeps its old messages.
                if (CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.HardwareProcessing)?.State.Status != Status.Warning)
                    CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.HardwareProcessing)?.Warning(settingsPluginState.Messages);
                if (CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.ReceivingAggregatorOrders)?.State.Status != Status.Warning)
                    CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.ReceivingAggregatorOrders)?.Warning(settingsPluginState.Messages);
                if (CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.OrderRouting)?.State.Status != Status.Warning)
                    CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.OrderRouting)?.Warning(settingsPluginState.Messages);
                if (CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.KitchenPrinting)?.State.Status != Status.Warning)
                    CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.KitchenPrinting)?.Warning(settingsPluginState.Messages);
                return true;
            }
            bool isError = false;
            // ReceivingAggregatorOrders is skipped. For states [KitchenPrinting=Error,
            // OrderRouting=Error], isError is set at the first state. At OrderRouting,
            // isErrorRouting is set and the loop stops, so no later state is examined.
            foreach (var state in kvsChecker.ComponentStates)
            {
                if (state.Id != ComponentDefinitionStateId.ReceivingAggregatorOrders)
                {
                    if (state.Id == ComponentDefinitionStateId.OrderRouting && state.Status == Status.Error)
                    {
                        isErrorRouting = true;
                        if (isError)
                        {
                            break;
                        }
                        isError = true;
                        break;
                    }
                    if (state.Status == Status.Error)
                    {
                        isError = true;
                    }
                }
            }
            if (kvsChecker == null)
            {
                return isError;
            }
            // With no error found, the result is false regardless of any warnings.
            if (!isError)
            {
                return false;
            }
            if (kvsChecker.ComponentStates.All(s => s.Status == Status.Warning))
            {
                return true;
            }
            if (isErrorRouting)
            {
                // After a routing error, only a ReceivingAggregatorOrders component that is still
                // Waiting gets a Warning with a fixed message. Any other status of that component
                // is left unchanged.
                if (CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.ReceivingAggregatorOrders).State?.Status == Status.Waiting)
                {
                    CheckerHelper.GetComponentDefinitionById(kvsChecker, ComponentDefinitionStateId.ReceivingAggregatorOrders)?.Warning("Ошибка получения данных");
                }
            }
            // Reached whenever an error was found, whether or not the adjustment above ran.
            return true;
        }
    }
}
