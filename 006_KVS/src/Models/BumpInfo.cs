/*
 * Holds the input type, operation id and order Guid that SendAction turns into a bump input for
 * the server.
 */
using FrontLightning.Common.Enums;
using KVS.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using System;

namespace KVS.Models
{
    public class BumpInfo : IBumpInfo
    {
        public InputType Type { get; set; }
        public IdOperations Id { get; set; }
        public Guid OrderId { get; set; }
    }
}
