/*
 * Every stored entity has a Guid Id and a creation time.
 */
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public interface ISqliteEntity
    {
        Guid Id { get; set; }
        DateTime TimeCreated { get; set; }
    }
}
