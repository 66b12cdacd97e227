/*
 * Turns query parameters and an optional time range into a MongoDB filter over EMCProtoM
 * documents. MakeFilterBy hands each key/value pair to CheckParam, which maps the key to a stored
 * field and expected type, parses the value and ANDs an equality clause onto the filter passed by
 * ref. The first rejected pair aborts the whole build.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using ValteVik.EMC.Requests;

namespace ValteVik.EMC
{
    public static class ProtocolsFieldsChecker
    {

        static Dictionary<string, string> NamesComparator = new Dictionary<string, string>()
        {
            { "patient", "patient"},
            { "doctor", "author"},
            { "clinic", "lpu"},
            { "status", "status"},
            { "header", "header"},
            { "parent", "parent"},
            { "type", "id"},
            { "id", "_id"},
        };


        /// <summary>
        /// Maps each accepted key to its document field name and the type its value must parse as.
        /// Keys absent here are rejected.
        /// </summary>
        static Dictionary<string, (string, string)> NamesComparator2 = new Dictionary<string, (string, string)>()
        {
            { "patient", ("patient", "ulong")},
            { "doctor", ("author", "ulong")},
            { "clinic", ("lpu", "ulong")},
            { "status", ("status", "double")},
            { "header", ("header", "string")},
            { "parent", ("parent", "string")},
            { "type", ("id", "ulong")},
            { "id", ("_id", "string")},
        };


        public static (FilterDefinition<EMCProtoM>, string) MakeFilterBy(Dictionary<string, string> Parameters, DateTime? TimeStart, DateTime? TimeEnd)
        {
            string result_check = null;
            FilterDefinition<EMCProtoM> filter = FilterDefinition<EMCProtoM>.Empty;

            if (Parameters != null)
            {
                foreach (var item in Parameters)
                {
                    // Because null is returned on failure, clauses already added for earlier pairs
                    // are discarded.
                    if (!CheckParam(item, ref filter))
                    {
                        // result_check starts null, so the message begins with a newline. For key
                        // "foo" it reads newline + "Check filters: foo - no correct data".
                        result_check += Environment.NewLine + "Check filters: " + item.Key + " - no correct data";
                        return (null, result_check);
                    }
                }
            }

            // Both bounds are inclusive on "time", and either may be given alone for an open-ended
            // range.
            if (TimeStart != null)
                filter &= Builders<EMCProtoM>.Filter.Gte("time", TimeStart);
            if (TimeEnd != null)
                filter &= Builders<EMCProtoM>.Filter.Lte("time", TimeEnd);
            return (filter, null);
        }


        public static bool CheckParam(KeyValuePair<string, string> Input, ref FilterDefinition<EMCProtoM> ProtoFilter)
        {
            if (NamesComparator2.TryGetValue(Input.Key, out var real_name))
            {
                // Null or empty values fail the check rather than being skipped.
                if (!string.IsNullOrEmpty(Input.Value))
                {
                    switch (real_name.Item2)
                    {
                        case "string":
                            ProtoFilter &= Builders<EMCProtoM>.Filter.Eq(real_name.Item1, Input.Value);
                            return true;
                        case "ulong":
                            // For example, "doctor"="42" becomes author == 42, while "-1" or "abc"
                            // fails to parse and falls through to false.
                            if (ulong.TryParse(Input.Value, out ulong ulongValue))
                            {
                                ProtoFilter &= Builders<EMCProtoM>.Filter.Eq(real_name.Item1, ulongValue);
                                return true;
                            }
                            break;
                        case "double":
                            // Parsing uses the current culture, so whether "1.5" is accepted
                            // depends on its decimal separator.
                            if (double.TryParse(Input.Value, out double doubleValue))
                            {
                                ProtoFilter &= Builders<EMCProtoM>.Filter.Eq(real_name.Item1, doubleValue);
                                return true;
                            }
                            break;
                        case "DateTime":

                            break;
                        default:
                            break;
                    }
                }
            }
            // Reached for unknown keys, empty values, failed parses and unhandled types.
            return false;


        }





    }
}
