/*
 * Static helpers shared by the record converters: they map a double to a flag and back, look up
 * record-kind ids by name in HZ, and parse numeric ids out of strings in three ways. The level and
 * id constants tag the two subjects that CRConverter writes and later finds again by level.
 */
using System.Collections.Generic;

namespace ValteVik.EMC.ClassLib
{
    public static class CRCConstsLib
    {
        /// <summary>
        /// Any value of 1.0 or more gives true, and everything else, including negatives and NaN,
        /// gives false, so the nullable result is never null.
        /// </summary>
        public static bool? DtoB(double dval)
        {
            if (dval >= 1.0)
                return true;
            else
                return false;
        } 
        /// <summary>
        /// Maps null to null, true to 1.0 and false to 0.0, so DtoB(BtoD(b)) gives back b for any
        /// non-null b.
        /// </summary>
        public static double? BtoD(bool? bval)
        {
            if (!bval.HasValue)
                return null;
            else
            {
                if (bval.Value)
                    return 1.0;
                else
                    return 0.0;
            }
        }
        /// <summary>
        /// An unknown key yields 0 rather than an exception, while a null key throws
        /// ArgumentNullException from the dictionary.
        /// </summary>
        public static ulong GetID(string Key)
        {
            if (HZ.TryGetValue(Key, out ulong id))
            {
                return id;
            }
            else
                return 0;
        }
        /// <summary>
        /// Keeps the last seven decimal digits, so "123456789" gives 3456789. Non-numeric, empty or
        /// negative text gives null.
        /// </summary>
        public static ulong? GetIdFromLold(string val)
        {
            ulong parsed;
            if(ulong.TryParse(val, out parsed))
            {
                return parsed % 10000000;
            }
            return null;
        }
        /// <summary>
        /// Drops the last four decimal digits, so "123456789" gives (123456789 - 6789) / 10000 =
        /// 12345, the same as integer division by 10000. Unparseable text gives null.
        /// </summary>
        public static ulong? GetIdFromL(string val)
        {
            ulong parsed;
            if (ulong.TryParse(val, out parsed))
            {
                return (parsed - (parsed % 10000))/10000;
            }
            return null;
        }
        public static ulong? GetIdFromS(string val)
        {
            ulong parsed;
            if (ulong.TryParse(val, out parsed))
            {
                return parsed;
            }
            return null;
        }
        public static uint levelEchecker = 1941;
        public static ulong EcheckerIdB = 1110404;
        public static uint levelENodes = 1945;
        public static ulong EnodesIdB = 1120404;
        /// <summary>
        /// Record-kind names mapped to the numeric ids used as EMCProtoM.id, read through GetID.
        /// </summary>
        public static Dictionary<string, ulong> HZ = new Dictionary<string, ulong>
        {
                { "StatusLocalis",900081 },
                { "Symphtoms",3330081 },
                { "Antropometry",3320081 },
                { "Research",2690081 },
                { "HZSHIT2",3340081 },
                { "Anamnez",1000081 },
                { "Other",3350081 },
                { "FT",20034 },
                { "AllergycStatus",310081 },
                { "Disease",2670081 },
                { "CoDisease",2680081 }
        };
    }
}
