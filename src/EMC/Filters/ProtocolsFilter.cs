using System;
using System.Collections.Generic;

namespace ValteVik.EMC.Filters
{
    /// <summary>
    /// Conditions on stored protocols: a time window and sets of ids, each empty set meaning any.
    /// </summary>
    public class ProtocolsFilter
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public HashSet<ulong> ProtocolTypeIds { get; set; } = new HashSet<ulong>();
        public HashSet<ulong?> DepartmentIds { get; set; } = new HashSet<ulong?>();
        public HashSet<ulong?> DoctorIds { get; set; } = new HashSet<ulong?>();
        public HashSet<ulong> PatientIds { get; set; } = new HashSet<ulong>();
        public HashSet<ulong> SubjectIds { get; set; } = new HashSet<ulong>();
    }
}
