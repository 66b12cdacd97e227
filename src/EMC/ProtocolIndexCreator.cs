/*
 * Each call builds a fresh list of seven ascending single-field index definitions for protocol
 * documents. They are separate indexes rather than one compound key, and nothing is applied until
 * a caller hands the list to a Mongo index manager.
 */
using ValteVik.EMC.Interfaces;
using ValteVik.EMC.Requests;
using MongoDB.Driver;
using System.Collections.Generic;

namespace ValteVik.EMC
{
    public class ProtocolIndexCreator : IIndexCreator<EMCProtoM>
    {
        public List<CreateIndexModel<EMCProtoM>> Create()
        {
            List<CreateIndexModel<EMCProtoM>> indexModels = new List<CreateIndexModel<EMCProtoM>>();
            // The patient and parent indexes support filtering protocols by owning patient or by
            // parent protocol; no index here is unique.
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.patient)));
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.id)));
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.time)));
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.author)));
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.lpu)));
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.status)));
            indexModels.Add(new CreateIndexModel<EMCProtoM>(Builders<EMCProtoM>.IndexKeys.Ascending(proto => proto.parent)));
            return indexModels;
        }
    }
}
