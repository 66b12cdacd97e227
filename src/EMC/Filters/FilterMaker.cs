/*
 * Builds a MongoDB query over EMCProtoM documents from a ProtocolsFilter. The time window is
 * always applied as half-open, with From inclusive and To exclusive. Every other id set is ANDed
 * in only when it is non-null and non-empty, so an empty set means no restriction rather than no
 * match.
 */
using ValteVik.EMC.Requests;
using MongoDB.Driver;
using System;

namespace ValteVik.EMC.Filters
{
    public static class FilterMaker
    {
        public static FilterDefinition<EMCProtoM> MakeFilterHeadersAndIds(ProtocolsFilter filter)
        {
            FilterDefinition<EMCProtoM> totalFilter = Builders<EMCProtoM>.Filter.Empty;
            totalFilter &= Builders<EMCProtoM>.Filter.Gte(x => x.time, filter.From);
            totalFilter &= Builders<EMCProtoM>.Filter.Lt(x => x.time, filter.To);
            if (filter.DoctorIds != null && filter.DoctorIds.Count > 0)
            {
                totalFilter &= Builders<EMCProtoM>.Filter.In(x => x.author, filter.DoctorIds);
            }
            if (filter.PatientIds != null && filter.PatientIds.Count > 0)
            {
                totalFilter &= Builders<EMCProtoM>.Filter.In(x => x.patient, filter.PatientIds);
            }
            if (filter.ProtocolTypeIds != null && filter.ProtocolTypeIds.Count > 0)
            {
                // ProtocolTypeIds is compared against the document's id field.
                totalFilter &= Builders<EMCProtoM>.Filter.In(x => x.id, filter.ProtocolTypeIds);
            }
            if (filter.DepartmentIds != null && filter.DepartmentIds.Count > 0)
            {
                totalFilter &= Builders<EMCProtoM>.Filter.In(x => x.lpu, filter.DepartmentIds);
            }
            if (filter.SubjectIds != null && filter.SubjectIds.Count > 0)
            {
                // Matches a protocol when at least one element of its subjects array has an id in
                // SubjectIds.
                totalFilter &= Builders<EMCProtoM>.Filter.ElemMatch(x => x.subjects, x => filter.SubjectIds.Contains(x.id));
            }

            return totalFilter;
        }

    }
}
