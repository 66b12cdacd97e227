using System.Collections.Generic;

namespace ValteVik.EMC.ECP.Controls
{
    /// <summary>
    /// Dictionary of the stored check records, kept as a BSON document.
    /// </summary>
    public class ADictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public ADictionary() { }
        public ADictionary(int capacity) : base(capacity) { }
    }
}
