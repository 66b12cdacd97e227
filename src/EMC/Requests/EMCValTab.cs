/*
 * Describes one value-table entry, addressed by row and column, with two numbers and two unit ids.
 * EMCFact.GetIds calls GetIds here to collect unit ids.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace ValteVik.EMC.Requests
{
    public class EMCValTab
    {
        [BsonElement,BsonIgnoreIfNull] public string field { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? value_1 { get; set; }
        [BsonElement, BsonIgnoreIfNull] public double? value_2 { get; set; }
        [BsonElement, BsonIgnoreIfNull] public ulong? unit_1 { get; set; }
        [BsonElement, BsonIgnoreIfNull] public ulong? unit_2 { get; set; }
        [BsonElement, BsonIgnoreIfNull] public byte type { get; set; } = 0;
        [BsonElement, BsonIgnoreIfNull] public int row { get; set; } = 0;
        [BsonElement, BsonIgnoreIfNull] public int column { get; set; } = 0;

        public void GetIds(HashSet<ulong> Ids)
        {
            // Unset units are skipped, so an entry with only unit_2 adds one id.
            if (unit_1.HasValue)
                Ids.Add(unit_1.Value);

            if (unit_2.HasValue)
                Ids.Add(unit_2.Value);
        }
    }
}
