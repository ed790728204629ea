/*
 * Carries a list of order ids, initialised empty so that callers can add without a null check.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class OrdersForSkipingInfo 
    {
        public List<Guid> OrderIds { get; set; } = new List<Guid>();
    }
}
