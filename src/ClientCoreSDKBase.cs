using System;
using user;

namespace PelleNex
{
    /*
     * The cloud storage calls made through a client object (StorageClient): moving a folder in the cloud.
     */
    public class ClientCoreSDKBase
    {
        public Result MoveFolder(string FromPath, string ToPath, bool Overwrite)
        {
            return NamespaceAPIBase.Call<Result>("MoveFile", new { From = FromPath, To = ToPath, Overwrite = Overwrite });
        }
    }

    public class StorageClient : ClientCoreSDKBase
    {
    }
}
