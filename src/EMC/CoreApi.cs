/*
 * Holds one process-wide, settable core API client reference, null until assigned.
 */
using UMKBCoreAPI.Interfaces;

namespace ValteVik.EMC
{
    public static class CoreApi
    {
        static public IUmkbApiInterface UmkbApi { get; set; } = null;
    }
}
