namespace Brarovo.Front.Api.LightningKVS
{
    public static class KVSConst
    {
        /// <summary>
        /// The fiscal plug-in's service; its state notification is this name + ".FiscalState".
        /// </summary>
        public const string CloseFiscalSessionPlugin = "Brarovo.Front.Api.CloseFiscalSessionPlugin";
    }
}
