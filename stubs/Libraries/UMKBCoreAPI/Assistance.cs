// Stand-in for the maker's UMKBCoreAPI helpers: ulong ids (Id * 10000 + Lib) and the rows of modeling requests.
using System;
using UMKBCoreAPI.Models.Api.Requests.Shared;

namespace UMKBCoreAPI.Assistance
{
    public static class IdConverter
    {
        public static ulong GetUlongId(ushort lib, uint id) => (ulong)id * 10000 + lib;

        public static (ushort lib, uint id) ParseUlongId(ulong ulongId) => ((ushort)(ulongId % 10000), (uint)(ulongId / 10000));

        public static (ushort lib, uint id) ParseUlongId(string ulongId) => ParseUlongId(ulong.Parse(ulongId));
    }

    /// <summary>
    /// Builds modeling rows. A row is pointed at by its Id once it is in the base, else by its
    /// CsvId; links ("bel") take the next CsvId from count.
    /// </summary>
    public static class ModelingHelper
    {
        public static FieldsUMKB CrChildName(FieldsUMKB master, string text, string field, string lang) =>
            Child(master, new FieldsUMKB { Action = "add", Model = "names", Mode = 3, Lib = master.Lib, Field = field, Lang = lang, Text = text });

        public static FieldsUMKB CrChildDate(FieldsUMKB master, DateTime date, string field) =>
            Child(master, new FieldsUMKB { Action = "add", Model = "date", Mode = 3, Lib = master.Lib, Field = field, Value = Date(date) });

        public static FieldsUMKB AddNewVarcharTo(FieldsUMKB master, string value, string lang, string field, ushort lib) =>
            Child(master, new FieldsUMKB { Action = "add", Model = "varchar", Mode = 3, Lib = lib, Field = field, Lang = lang, Value = value });

        public static FieldsUMKB CrNewNamesStrong(ushort lib, string masterId, string text, string field, string lang, string action, int mode) =>
            new FieldsUMKB { Action = action, Model = "names", Mode = mode, Lib = lib, MasterId = masterId, Field = field, Lang = lang, Text = text };

        public static FieldsUMKB CrNewVarcharStrong(string value, string lang, string field, ushort lib, string masterId) =>
            new FieldsUMKB { Action = "add", Model = "varchar", Mode = 3, Lib = lib, MasterId = masterId, Field = field, Lang = lang, Value = value };

        public static FieldsUMKB DateCreateStrong(string value, string field, ushort lib, string masterId, string action, int mode) =>
            new FieldsUMKB { Action = action, Model = "date", Mode = mode, Lib = lib, MasterId = masterId, Field = field, Value = value };

        /// <summary>Links row (side A) to the object idB (or csvIdB) of libB (side B).</summary>
        public static FieldsUMKB BelAdd(FieldsUMKB row, uint idB, string csvIdB, ushort libB, ushort lib, ushort level, ref int count)
        {
            var bel = Bel(lib, level.ToString(), 0, ref count);
            (bel.LibA, bel.IdA, bel.CsvIdA) = End(row);
            (bel.LibB, bel.IdB, bel.CsvIdB) = End(libB, idB, csvIdB);
            return bel;
        }

        /// <summary>Links the object idA (or csvIdA) of libA (side A) to row (side B).</summary>
        public static FieldsUMKB BelAddInverse(FieldsUMKB row, uint idA, string csvIdA, ushort libA, ushort lib, ushort level, ref int count)
        {
            var bel = Bel(lib, level.ToString(), 0, ref count);
            (bel.LibA, bel.IdA, bel.CsvIdA) = End(libA, idA, csvIdA);
            (bel.LibB, bel.IdB, bel.CsvIdB) = End(row);
            return bel;
        }

        /// <summary>Links row a (side A) to row b (side B).</summary>
        public static FieldsUMKB BelCreateBetween(FieldsUMKB a, FieldsUMKB b, string level, ushort lib, ref int count)
        {
            var bel = Bel(lib, level, 1, ref count);
            (bel.LibA, bel.IdA, bel.CsvIdA) = End(a);
            (bel.LibB, bel.IdB, bel.CsvIdB) = End(b);
            return bel;
        }

        private static string Date(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss");

        private static FieldsUMKB Child(FieldsUMKB master, FieldsUMKB row)
        {
            if (master.Id != 0)
                row.MasterId = master.Id.ToString();
            else
                row.CsvMasterId = master.CsvId;
            return row;
        }

        private static FieldsUMKB Bel(ushort lib, string level, int mode, ref int count) =>
            new FieldsUMKB { Action = "add", Model = "bel", Mode = mode, Lib = lib, Level = level, CsvId = (count++).ToString() };

        private static (string lib, string id, string csvId) End(FieldsUMKB row) => End(row.Lib, row.Id, row.CsvId);

        private static (string lib, string id, string csvId) End(ushort lib, uint id, string csvId) =>
            id != 0 ? (lib.ToString(), id.ToString(), null) : (lib.ToString(), null, csvId);
    }
}
