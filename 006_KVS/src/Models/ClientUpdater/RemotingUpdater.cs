/*
 * Satisfies the client updater contract with empty methods, so starting an update, handling update
 * info and restarting do nothing.
 */
using KVS.Models.Updates;
using System;


namespace KVS.Models.ClientUpdater
{
    class RemotingUpdater : IClientUpdater
    {
        public void RunUpdateProcess(Uri downloadUri)
        {
        }

        public void HandleUpdateInfo(UpdateInfo? updateInfo)
        {
        }


        public void Restart()
        {
        }
    }
}
