using System;

namespace ValteVik.EMC.ClassLib.CmmnMethods
{
    /// <summary>
    /// Combined identifiers of the knowledge base.
    /// </summary>
    public static class IdLib
    {
        /// <summary>
        /// Splits a combined identifier id * 10000 + lib into { lib, id }: 570119 gives { 119, 57 }.
        /// </summary>
        public static uint[] GetLibId(ulong IdLib)
        {
            return new uint[] { (uint)(IdLib % 10000ul), (uint)(IdLib / 10000ul) };
        }
    }
}
