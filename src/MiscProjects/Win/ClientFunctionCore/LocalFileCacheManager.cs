using System;

namespace PelleNex
{
    public class LocalFileCacheManager
    {
        public void Start() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
    }
}
