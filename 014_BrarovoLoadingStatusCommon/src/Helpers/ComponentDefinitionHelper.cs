/*
 * Extension methods that set a component definition's status and messages. Each public method
 * passes one fixed status to SetValue. SetValue writes onto the definition's state object and
 * calls ChangeState only when the status or the message list differs from what is stored, so
 * repeated identical calls produce no state change.
 */
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using Brarovo.LoadingStatus.Common.Interfaces;
using System;
using System.Linq;
using static System.FormattableString;

namespace Brarovo.LoadingStatus.Common.Helpers
{
    public static class ComponentDefinitionHelper
    {
        public static void Success(this IComponentDefinition<IComponentDefinitionState> cd, params string[] messages)
        {
            SetValue(cd, Status.Ok, messages);
        }

        public static void Error(this IComponentDefinition<IComponentDefinitionState> cd, params string[] messages)
        {
            SetValue(cd, Status.Error, messages);
        }

        public static void Warning(this IComponentDefinition<IComponentDefinitionState> cd, params string[] messages)
        {
            SetValue(cd, Status.Warning, messages);
        }

        public static void Waiting(this IComponentDefinition<IComponentDefinitionState> cd, params string[] messages)
        {
            SetValue(cd, Status.Waiting, messages);
        }

        public static void Canceled(this IComponentDefinition<IComponentDefinitionState> cd, params string[] messages)
        {
            SetValue(cd, Status.Canceled, messages);
        }

        /// <summary>
        /// Because messages is a params array, a call with no message arguments passes an empty
        /// array, not null, so it still differs from a stored null.
        /// </summary>
        private static void SetValue(this IComponentDefinition<IComponentDefinitionState> cd, Status status, params string[] messages)
        {
            IComponentDefinitionState state = cd.State;

            // Change detection compares the status, then whether each array is null, then length
            // and element-wise string equality. For example, stored ["a","b"] against new
            // ["a","c"] differs at index 1, so the update runs.
            if (state.Status != status ||
                (state.Messages == null && messages != null) ||
                (state.Messages != null && messages == null) ||
                (state.Messages != null && messages != null && (state.Messages.Length != messages.Length || state.Messages.Where((s, i) => s != messages[i]).Any())))
            {
                // The fields are written on the object returned by cd.State, and that same object
                // is then handed to ChangeState.
                state.Status = status;
                state.Messages = messages;
                cd.ChangeState(state);
            }
        }
    }
}
