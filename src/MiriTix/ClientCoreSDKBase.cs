using System;
using user;

namespace PelleNex
{
    public class ClientCoreSDKBase
    {
        public Result MoveFolder(string FromPath, string ToPath, bool Overwrite) { throw new NotImplementedException(); }
    }

    public class StorageClient : ClientCoreSDKBase
    {
    }
}
