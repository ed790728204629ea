/*
 * Exception type that takes only a message and adds nothing else.
 */
using System;

namespace Brarovo.Front.Api.Lightning.Domain.Entities {
    public class RoutePluginException : Exception {
        public RoutePluginException(string message) : base(message) {
        }
    }
}
