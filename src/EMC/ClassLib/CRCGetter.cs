/*
 * Static entry points over the record store. They start it up, upload one record as a single-item
 * batch through ProtoWriter, and fetch a patient's records of one kind, optionally for one lpu
 * only, sorted oldest first.
 */
using ValteVik.EMC.Requests;
using MongoDB.Driver;
using System;
using System.Collections.Generic;

namespace ValteVik.EMC.ClassLib
{
    public static class CRCGetter
    {
        public static void InitMongo()
        {
            EMC_instanse.Intit();
        }
        public static void UpLoadProto( EMCProtoM PPC)
        {
            var PW = new ProtoWriter();
            PW.WriteProtocolsSP(new List<EMCProtoM>() {PPC });
        }
        public static void GetBllSht(ulong idpat, ulong idlpu)
        {

        }
        /// <summary>
        /// The default type 3350081 is the HZ id for "Other", the kind SaveCRToProto creates.
        /// </summary>
        public static List<EMCProtoM> FindClRcs(ulong idpat, ulong? idlpu, ulong type = 3350081)
        {
            var Filter = Builders<EMCProtoM>.Filter.Eq("id", type);
            if (idlpu.HasValue)
                Filter &= Builders<EMCProtoM>.Filter.Eq("lpu", idlpu);
            Filter &= Builders<EMCProtoM>.Filter.Eq("patient", idpat);
            var protoList = ProtoReader.GetSomeDocTSTAP(Filter);
            // Sorts ascending by time.
            protoList.Sort((x, y) => x.time.CompareTo(y.time));
            return protoList;
        }
    }
}
