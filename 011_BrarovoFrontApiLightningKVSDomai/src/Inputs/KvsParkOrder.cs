/*
 * Input subtype that adds a single IdOperations button identifier property, shaped like
 * KvsExternalInput.
 */
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Inputs;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Inputs
{
    public class KvsParkOrder: Input 
    {
		public IdOperations buttonId { get; set; }
    }
}
