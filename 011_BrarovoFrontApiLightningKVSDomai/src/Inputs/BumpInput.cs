/*
 * Input payload naming an operation via buttonId and the order it applies to.
 */
using System;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Inputs
{
    public class BumpInput : Brarovo.Front.Api.Lightning.Domain.Inputs.Input
    {
        public IdOperations buttonId { get; set; }
        public Guid orderId { get; set; }
    }
}
