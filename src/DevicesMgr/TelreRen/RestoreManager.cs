using System;
using PelleNex;

namespace DraviFen
{
    public static class RestoreManager
    {
        public static void Start() { throw new NotImplementedException(); }
    }
}
