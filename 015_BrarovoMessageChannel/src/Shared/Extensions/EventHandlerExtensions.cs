/*
 * Invokes an event delegate only when it has subscribers, so code raising an event needs no
 * separate null check.
 */
namespace Brarovo.MessageChannel.Shared.Extensions {

    using System;

    public static class EventHandlerExtensions {

        public static void SafeInvoke<T>(
            this EventHandler<T> @event,
            object sender,
            T eventArgs) where T : EventArgs {
            if (@event != null) {
                @event.Invoke(sender, eventArgs);
            }
        }

    }

}
