#define DEBUG
using System;
using Brarovo.Front.Api.LightningKVS.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Helpers
{
    public partial class KitchenMapper : IKitchenMapper, IDisposable
    {
    }
}
