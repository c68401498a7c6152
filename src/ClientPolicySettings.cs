using System;
using user;

namespace PelleNex
{
    /*
     * Device policy settings: stored as the WOSSettings values that the code reads by name.
     */
    public static class ClientPolicySettings
    {
        public static Result SetPolicySetting(string Name, string Value)
        {
            Result r = new Result();
            if (string.IsNullOrEmpty(Name))
            {
                r.Reason = "Missing setting name";
                return r;
            }
            try
            {
                WOSSettings.SetString(Name, Value);
                GTrace.AuditI("[policy][set]" + Name + "=" + Value);
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
            }
            return r;
        }

        public static MetaResult GetDevicePolicySettings()
        {
            MetaResult r = new MetaResult();
            r.MetaList = WOSSettings.GetAll();
            r.Success = true;
            return r;
        }
    }
}
