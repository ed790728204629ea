/*
 * For one terminal code, records a nullable out-of-turn flag and two optional timestamps for its
 * first change to true and to false.
 */
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class OutOfTurnInfo : IKvsObjectForEqualsOperation
    {
        public string TerminalCode { get; set; }

        public bool? IsOutOfTurn { get; set; }

        public DateTime? OutOfTurnIsTrueFirstChanged { get; set; }

        public DateTime? OutOfTurnIsFalseFirstChanged { get; set; }

    }
}
