/*
 * Defines input payloads that extend Input with a buttonId operation; the Kvs and External
 * subclasses add no members, so each pair differs only by its type.
 */
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Inputs;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Inputs
{
    public class KvsWindowInput : Input
    {
        public IdOperations buttonId { get; set; }
    }

    public class KvsBumpInput : BumpInput
    {

    }

    public class KvsChangeLineStatusInput : ChangeLineStatus
    {

    }

    public class KvsParkOrderInput : ParkOrderInput
    {
        
    }

    public class ExternalInput : Input
    {
        public IdOperations buttonId { get; set; }
    }

    public class ExternalBumpInput : BumpInput
    {

    }

    public class ExternalChangeLineStatusInput : ChangeLineStatus
    {

    }

    public class ExternalParkOrderInput : ParkOrderInput
    {

    }

    /// <summary>
    /// Besides buttonId it carries the lineEnabled flag, inherited by both the Kvs and External
    /// change-line-status subclasses.
    /// </summary>
    public class ChangeLineStatus : Input
    {
        public IdOperations buttonId { get; set; }
        public bool lineEnabled { get; set; }
    }

    public class ParkOrderInput : Input
    {
        public IdOperations buttonId { get; set; }
    }
}
