/*
 * Raises an event only when it has subscribers, and handlers run synchronously. Because the
 * delegate arrives as a parameter, the null check and the call use the same snapshot.
 */
using System;

namespace Brarovo.MessageChannel.Shared.Extensions
{
    public static class EventHandlerExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T> @event, object sender, T eventArgs) where T : EventArgs
        {
            if (@event == null) return;
            @event(sender, eventArgs);
        }
    }
}
