/*
 * Converts statistics-report criteria into a ProtocolsFilter. The date range is copied as is, and
 * the protocol type set is fixed to a single id. Each id set is merged into the matching set of
 * the new filter through the AddToHshSt overload that fits its element type. String ids are parsed
 * to ulong on the way, and ulong ids are added directly.
 */
using System.Collections.Generic;
using System;

namespace ValteVik.EMC.Filters
{
#nullable enable

    public class ECPStatisticsProtocolsFilter
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public HashSet<ulong>? ClinicIds { get; set; }

        public HashSet<ulong>? DepartmentIds { get; set; }

        public HashSet<ulong>? DoctorIds { get; set; }

        public HashSet<string>? PatientIds { get; set; }

        public HashSet<string>? DrugIds { get; set; }

        public double? Status { get; set; }

        public ProtocolsFilter ToProtocolFilter()
        {
            ProtocolsFilter filter = new ProtocolsFilter
            {
                From = From,
                To = To,
                ProtocolTypeIds = new HashSet<ulong>
                {
                    20034,
                },
            };

            // Clinic ids and department ids both go into DepartmentIds, so the two sets end up
            // mixed in one target set. The ! only silences nullability warnings and creates no
            // set.
            AddToHshSt(ClinicIds, filter.DepartmentIds!);
            AddToHshSt(DepartmentIds, filter.DepartmentIds!);
            AddToHshSt(PatientIds, filter.PatientIds!);
            AddToHshSt(DrugIds, filter.SubjectIds!);
            AddToHshSt(DoctorIds, filter.DoctorIds!);

            return filter;
        }

#nullable disable
        /// <summary>
        /// Overload for string ids going into a plain ulong set. Null items are skipped, and a null
        /// source adds nothing.
        /// </summary>
        private void AddToHshSt(IEnumerable<string> from, HashSet<ulong> to)
        {
            if (to == null)
                to = new HashSet<ulong>();

            if (from == null)
                return;

            foreach (var item in from)
            {
                if (item != null)
                {
                    // Strings that are not plain unsigned integers are dropped without an error:
                    // "42" adds 42, while "-1" or "abc" add nothing.
                    if (ulong.TryParse(item, out var cl))
                    {
                            if (!to.Contains(cl))
                                to.Add(cl);
                    }
                }
            }
        }
#nullable enable
        private void AddToHshSt(IEnumerable<string> from, HashSet<ulong?> to)
        {
            if (to == null)
                to = new HashSet<ulong?>();

            if (from == null)
                return;

            foreach (var item in from)
            {
                if (item != null)
                {
                    if (ulong.TryParse(item, out var cl))
                    {
                        if (!to.Contains(cl))
                            to.Add(cl);
                    }
                }
            }
        }

        private void AddToHshSt(IEnumerable<ulong> from, HashSet<ulong?> to)
        {
            if (to == null)
                to = new HashSet<ulong?>();

            if (from == null)
                return;

            // Each ulong widens to ulong? implicitly, and the set keeps a single copy of any
            // repeated id.
            foreach (var cl in from)
            {
                if (!to.Contains(cl))
                    to.Add(cl);
            }
        }
    }
#nullable disable
}
