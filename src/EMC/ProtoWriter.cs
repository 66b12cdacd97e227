/*
 * Stores batches of EMCProtoM protocol records in MongoDB through EMC_instanse.MC2PP, whose
 * CurrentCollectionProto, DCurrentProtoClctns dictionary and InitProtocol are shared by every
 * write method here. WriteProtocolCommon turns request documents into records, building a
 * free-text record when a document carries only text, and passes the batch to WriteProtocolsSP.
 * WriteProtocolsSP gives each record an id and replaces numeric parent, header and subproto values
 * with the ids of the records at those batch positions. It then uses AddToBulkDict to group the
 * records by collection and upserts each group in one bulk write. Records are changed in place, so
 * callers see generated ids and resolved links on their own objects.
 */
using ValteVik.EMC.Requests;
using MongoDB.Bson;
using MongoDB.Driver;
using SMCore.Global.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using UMKBRequests.Models.Protocols.Tables;

namespace ValteVik.EMC
{
    /// <summary>
    /// Holds no fields of its own; all collection state is read from and refreshed on
    /// EMC_instanse.MC2PP.
    /// </summary>
    public class ProtoWriter
    {
        /// <summary>
        /// Resolves positional links and upserts the batch. Returns the ids in input order with
        /// failed null, or null keys with the indexes of records that have a parent but no header.
        /// Nothing is written if any record fails that check. Records whose monthly collection is
        /// missing or whose bulk write fails are listed by index in failed, beside the keys. If
        /// the collection cannot be initialised, it returns two empty lists.
        /// </summary>
        public (List<string> keys, List<int> failed) WriteProtocolsSP(List<EMCProtoM> protocols)
        {
            List<string> res = new List<string>();
            List<int> failedList = new List<int>();

            // The collections are refreshed when the name MakeNameYM gives for an empty argument
            // no longer matches CurrentCollectionProto; this check runs before the batch is looked
            // at, even for a null or empty list.
            if (EMC_instanse.MC2PP.MakeNameYM("") != EMC_instanse.MC2PP.CurrentCollectionProto)
            { 
                try
                {
                    EMC_instanse.MC2PP.InitProtocol<EMCProtoM>();
                }
                catch (Exception)
                {
                    return (res, failedList);
                }

            }

            if (protocols != null && protocols.Count > 0)
            {
                // ids[k] ends up holding the final _id of record k, so that a numeric link "k"
                // anywhere in the batch can later be swapped for it.
                string[] ids = new string[protocols.Count];
                string[] headerindex = new string[protocols.Count];
                for(int k = 0; k < protocols.Count; k++)
                {
                    // Missing ids are generated and written back into the caller's record, so the
                    // input objects gain ids even when the batch is rejected below.
                    if(protocols[k]._id == null || protocols[k]._id == string.Empty)
                    {
                        string gen = ObjectId.GenerateNewId().ToString();
                        ids[k] = gen;
                        protocols[k]._id = gen;
                    }
                    ids[k] = protocols[k]._id;
                    // A record with a parent must also name a header; a record with neither is a
                    // root, and a record with a header but no parent passes.
                    if (protocols[k].parent != null && protocols[k].header == null)
                    {
                        failedList.Add(k);
                    }
                    else if(protocols[k].parent == null && protocols[k].header == null)
                    {
                        headerindex[k] = protocols[k]._id;
                    }
                }
                // Links are resolved only once the whole batch has passed the check, so a rejected
                // batch keeps its positional strings.
                if (failedList.Count == 0)
                {
                    for (int y = 0; y < protocols.Count; y++)
                    {
                        // A link that parses as an integer is read as a batch position: with three
                        // records, parent "0" becomes ids[0], the first record's id. A
                        // 24-character ObjectId string is too long for Int32 and stays unchanged,
                        // as does any number not below the count.
                        if (Int32.TryParse(protocols[y].parent, out int position))
                        {
                            if (position < protocols.Count)
                            {
                                protocols[y].parent = ids[position];
                            }
                        }
                        // Header is resolved by the same rule; AddToBulkDict builds an ObjectId
                        // from header, so by then it must hold an id string rather than a
                        // position.
                        if (Int32.TryParse(protocols[y].header, out int positionheader))
                        {
                            if (positionheader < protocols.Count)
                            {
                                protocols[y].header = ids[positionheader];
                            }
                        }
                        // Each subproto entry is replaced in place by the same rule; a null list
                        // is skipped.
                        if (protocols[y].subproto != null)
                        {
                            for (int z = 0; z < protocols[y].subproto.Count; z++)
                            {
                                if (Int32.TryParse(protocols[y].subproto[z], out int positionsub))
                                {
                                    if (positionsub < protocols.Count)
                                    {
                                        protocols[y].subproto[z] = ids[positionsub];
                                    }
                                }
                            }
                        }
                    }


                    // Maps each target collection name to its replace-upserts, so every collection
                    // gets a single BulkWrite call.
                    Dictionary<string, List<WriteModel<EMCProtoM>>> DBulk = new Dictionary<string, List<WriteModel<EMCProtoM>>>();

                    foreach (var record in protocols)
                    {
                        // res is filled for every record before any write, so a record that fails
                        // to write still has its id in res and its index in failedList.
                        res.Add(record._id);
                        AddToBulkDict(record, DBulk);
                    }
                    foreach (var item in DBulk)
                    {
                        // A failed call on a known collection marks every record of that group as
                        // failed.
                        if (EMC_instanse.MC2PP.DCurrentProtoClctns.TryGetValue(item.Key, out var collection))
                        {
                            try
                            {
                                collection.BulkWrite(item.Value);
                            }
                            catch (Exception)
                            {
                                // Every model in a group is a ReplaceOneModel built by
                                // AddToBulkDict, so the cast holds; each record's input position
                                // is found by looking up its Replacement in protocols.
                                foreach (ReplaceOneModel<EMCProtoM> m in item.Value) failedList.Add(protocols.IndexOf(m.Replacement));
                            }
                            
                        }
                        else
                        {
                            try
                            {
                                // For an unknown name the collections are reinitialised and looked
                                // up again; if the name is still absent, collection2 is null, the
                                // BulkWrite call throws, and the catch reports the group as
                                // failed.
                                EMC_instanse.MC2PP.InitProtocol<EMCProtoM>();
                                EMC_instanse.MC2PP.DCurrentProtoClctns.TryGetValue(item.Key, out var collection2);
                                collection2.BulkWrite(item.Value);
                            }
                            catch (Exception)
                            { 
                                foreach (ReplaceOneModel<EMCProtoM> m in item.Value) failedList.Add(protocols.IndexOf(m.Replacement));
                            }
                        }
                    }

                    return (res, failedList.Count > 0 ? failedList : null);
                }
                else
                {
                    return (null, failedList);
                }
            } else
            { return (res, null); }
        }

        /// <summary>
        /// Picks the collection from the creation time inside an ObjectId: the header's id when
        /// header is set, otherwise the record's own _id, so a child is stored with its header even
        /// when its own id was generated at another time. Whichever string is used must parse as an
        /// ObjectId. The record is added as an upsert filtered by _id, and a new group list is
        /// created the first time a collection name is seen.
        /// </summary>
        internal void AddToBulkDict(EMCProtoM Prt, Dictionary<string,List<WriteModel<EMCProtoM>>> BulkDict)
        {
            ObjectId oid;
            if (string.IsNullOrEmpty(Prt.header))
            {
                oid = new ObjectId(Prt._id);
            } else
            {
                oid = new ObjectId(Prt.header);
            }
            string collectionName = EMC_instanse.MC2PP.MakeNameYM(oid.CreationTime, "");
            if (BulkDict.TryGetValue(collectionName, out var bulkdict))
            {
                var upsert = new ReplaceOneModel<EMCProtoM>(
                         Builders<EMCProtoM>.Filter.Where(x => x._id == Prt._id),
                         Prt
                        )
                { IsUpsert = true };
                bulkdict.Add(upsert);
            } else
            {
                bulkdict = new List<WriteModel<EMCProtoM>>();
                var upsert = new ReplaceOneModel<EMCProtoM>(
                         Builders<EMCProtoM>.Filter.Where(x => x._id == Prt._id),
                         Prt
                        )
                { IsUpsert = true };
                bulkdict.Add(upsert);
                BulkDict.Add(collectionName, bulkdict);
            }


        }

        /// <summary>
        /// Compares the collection name for the first record's time with CurrentCollectionProto,
        /// resolves only parent and subproto links (header is left as given), and upserts all
        /// records into CurrentProtoClctn in one BulkWrite without the header check; exceptions
        /// from InitProtocol or BulkWrite reach the caller.
        /// </summary>
        public List<string> WriteProtocolsSPTst(List<EMCProtoM> protocols)
        {
            List<string> res = new List<string>();
            if (protocols != null && protocols.Count > 0 && EMC_instanse.MC2PP.MakeNameYM(protocols[0].time, "") != EMC_instanse.MC2PP.CurrentCollectionProto)
            {
                EMC_instanse.MC2PP.InitProtocol<EMCProtoM>();
            }
            if (protocols != null && protocols.Count > 0)
            {
                string[] ids = new string[protocols.Count];
                for (int k = 0; k < protocols.Count; k++)
                {
                    if (protocols[k]._id == null || protocols[k]._id == string.Empty)
                    {
                        string gen = ObjectId.GenerateNewId().ToString();
                        ids[k] = gen;
                        protocols[k]._id = gen;
                    }
                    ids[k] = protocols[k]._id;
                }
                for (int y = 0; y < protocols.Count; y++)
                {
                    if (Int32.TryParse(protocols[y].parent, out int position))
                    {
                        if (position < protocols.Count)
                        {
                            protocols[y].parent = ids[position];
                        }
                    }
                    if (protocols[y].subproto != null)
                    {
                        for (int z = 0; z < protocols[y].subproto.Count; z++)
                        {
                            if (Int32.TryParse(protocols[y].subproto[z], out int positionsub))
                            {
                                if (positionsub < protocols.Count)
                                {
                                    protocols[y].subproto[z] = ids[positionsub];
                                }
                            }
                        }
                    }
                }

                List<WriteModel<EMCProtoM>> Bulk = new List<WriteModel<EMCProtoM>>();
                foreach (var record in protocols)
                {
                    res.Add(record._id);
                    var upsert = new ReplaceOneModel<EMCProtoM>(
                     Builders<EMCProtoM>.Filter.Where(x => x._id == record._id),
                     record
                    )
                    { IsUpsert = true };
                    Bulk.Add(upsert);
                }
                EMC_instanse.MC2PP.CurrentProtoClctn.BulkWrite(Bulk);

            }
            return res;
        }
        public string WriteProtocolCmmn(ReqProtoCommon req, string Keygraph, string KeyDescm, string varchar, string Double, string ValTab, string Date)
        {
            return "";
        }
        /// <summary>
        /// Falled протоколы могут записаться или их можно выбросить, только вначале писать header потом метаданные потом парента
        /// </summary>
        /// <param name="Req">Запрос</param>
        public (List<string> keys, List<int> failed, Alert alert) WriteProtocolCommon(RequestAddDocumentsFree Req, string Keygraph, string GetConcept, string Locale = "ru", bool TrMode = true)
        {
            // alert is used only when documents is null; mashallAlert collects the per-document
            // errors.
            Alert alert;
            if (Req.documents != null)
            {
                //добрать протоколов в кэш
                List<string> protoList = new List<string>();
                // Names of documents that carry no protocol and whose protocolName is not a number
                // are gathered so that UpdateDictionary can load their concept ids before TryGetId
                // is asked for them in the loop below.
                foreach (var item in Req.documents)
                {
                    if (item.protocol == null && !ulong.TryParse(item.protocolName, out var res))
                    {
                        protoList.Add(item.protocolName);
                    }
                }
                List<EMCProtoM> prots = new List<EMCProtoM>();


                ValteVik.EMC.ClassLib.CachMethods.LazyDictionary.UpdateDictionary(protoList, GetConcept, Locale);

                (string, string)[] keyres = new (string, string)[Req.documents.Count];

                Alert mashallAlert = new Alert();
                mashallAlert.Ok();


                StringBuilder stringverrorsbuilder = new StringBuilder();
                for (int x = 0; x < Req.documents.Count; x++)
                {
                    // Documents lacking misId or idInMIS, or left without a protocol, are skipped
                    // and never reach prots.
                    // Indexes returned as failed therefore refer to positions in prots, not in
                    // Req.documents.
                    if (Req.documents[x].misId != null && Req.documents[x].idInMIS != null)
                    {
                        if (Req.documents[x].protocol != null)
                        {

                            // A supplied protocol keeps a non-empty _id; only a null or empty one
                            // is generated, so WriteProtocolsSP finds an id already set.
                            if (string.IsNullOrEmpty(Req.documents[x].protocol._id))
                            {
                                Req.documents[x].protocol.GenerateId();

                            }
                            keyres[x].Item1 = Req.documents[x].protocol._id;

                        }
                        else
                        {
                            // A document with neither a protocol nor text gets no record and is
                            // dropped without an error.
                            if (Req.documents[x].text !=  null)
                            {

                                
                                var prot = new EMCProtoM();
                                prot.GenerateId();

                                // The type id comes from protocolName itself when it parses as
                                // ulong, otherwise from the cached name lookup; for example "42"
                                // gives id 42 without consulting the cache.
                                if (ulong.TryParse(Req.documents[x].protocolName, out var id) || ValteVik.EMC.ClassLib.CachMethods.LazyDictionary.TryGetId(Req.documents[x].protocolName, out id))
                                {
                                    prot.id = id;
                                    if (Req.documents[x].patientId != null) prot.patient = Req.documents[x].patientId.Value;
                                    prot.AddValue("FreeText", Req.documents[x].text);

                           
                                    // HeaderId and ParentId are copied unchanged, so numeric
                                    // values are later read by WriteProtocolsSP as positions in
                                    // prots, not in Req.documents. A ParentId without a HeaderId
                                    // makes WriteProtocolsSP reject the whole batch.
                                    if (!string.IsNullOrEmpty(Req.documents[x].HeaderId)) prot.header = Req.documents[x].HeaderId;
                                    if (!string.IsNullOrEmpty(Req.documents[x].ParentId)) prot.parent = Req.documents[x].ParentId;

                                    

                                    Req.documents[x].protocol = prot;
                                    keyres[x].Item1 = Req.documents[x].protocol._id;
                                }
                                else
                                {

                                    // The document keeps a null protocol, so it is left out of
                                    // prots; only the alert records the problem.
                                    keyres[x].Item2 = "Protocols type concept not finded";
                                    stringverrorsbuilder.Append(x.ToString()).Append(": Protocols type concept not founded").Append(Environment.NewLine);
                                    mashallAlert.BadRequest("Not All documents are has valid format", true);
                                }

                            }

                        }


                        if (Req.documents[x].protocol != null)
                            prots.Add(Req.documents[x].protocol);
                    }
                }
                // With TrMode on, any document whose type could not be resolved stops the call
                // before anything is written.
                if (mashallAlert.code != 200 && TrMode)
                {
                    return (null, null, mashallAlert);
                }
                else
                {
                    // Both branches write in the same way. With TrMode off, unresolved documents
                    // are simply missing from prots and the alert is reset to Ok. When
                    // WriteProtocolsSP rejects the batch or cannot initialise, keys may be null or
                    // empty while the alert still reads Ok.
                    if (mashallAlert.code == 200)
                    {
                        var writeRes = WriteProtocolsSP(prots);


                        mashallAlert.Ok();
                        return (writeRes.keys, writeRes.failed, mashallAlert);
                    } else
                    {
                        var writeRes = WriteProtocolsSP(prots);
                        mashallAlert.Ok();
                        return (writeRes.keys, writeRes.failed, mashallAlert);
                    }
                }


            }
            else
            {
                // A request without a documents list gets a BadRequest alert and neither keys nor
                // a failed list.
                alert = new Alert();
                alert.BadRequest(null, true);
                return (null, null, alert);
            }
        }
    }
}
