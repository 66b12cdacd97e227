/*
 * Resolves genetic mutations against the UMKB services and stores each patient's mutation set in
 * PostgreSQL. GetIdOfRS merges the input entries by code, then makes three remote calls: mutation
 * ids, mutation-to-gene links and gene concept ids. It returns the matched mutations keyed by
 * suffixed id. The patient methods share one lazily created database object, which the static
 * constructor tries to build and each method retries through Initialize while it is still null.
 * Patient ids are divided by 10000 to form the storage key, and writes and empty reads also update
 * the patient's genpassport flag. Failures come back as an Alert inside the result rather than as
 * exceptions.
 */
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.ECP.ECPConstants;
using ValteVik.Genes;
using ValteVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UMKBNeedStuff;
using UMKBRequests;
using UMKBRequests.Models.API.MainMethods;
using UMKBRequests.Models.API.Semantic;
using Mutation = ECPLib.Common.Patient.Models.Mutation;
using Patients = ValteVik.EMC.ECP.Methods.Patients.Patients;
namespace Common.Methods
{
    public static class Mutations
    {
        static Mutations()
        {
            Initialize();
        }

        /// <summary>
        /// Pairs a mutation id from the first lookup with the gene id found in the link lookup.
        /// IdGen stays null when no link matched.
        /// </summary>
        public class IdGenes
        {
            public string IdMutation { get; set; }
            public string IdGen { get; set; }
        }

        /// <summary>
        /// Set only by Initialize and shared by all patient methods.
        /// </summary>
        private static SQLConnect SQLConnect;
        
        private static ValteVik.Genes.Mutation DBMutation;

        /// <summary>
        /// Builds the connection settings and the database object only when none exists yet. It
        /// returns null when the object already exists or was just created, and an Alert with
        /// integer code 500 and the exception message when construction throws. The static
        /// constructor calls it, so a later call does work only after a failed first attempt.
        /// </summary>
        public static UMKBRequests.Models.API.Semantic.Alert Initialize()
        {
            if (DBMutation == null)
                try
                {
                    SQLConnect = new SQLConnect
                    {
                        Address = DBConst.PosgreAddress,
                        Port = DBConst.PosgrePort,
                        Base = DBConst.PosgreBase,
                        User = DBConst.PosgreUser,
                        Password = DBConst.PosgrePass
                    };
                    DBMutation = new ValteVik.Genes.Mutation(SQLConnect);
                }
                catch (Exception err)
                {
                    return new UMKBRequests.Models.API.Semantic.Alert { code = 500, level = "error", message = "Mutations Initialize:" + err.Message };
                }

            return null;
        }

        /// <summary>
        /// Null or empty input yields a result with no ModelMutations. When every entry lacks both
        /// code and gene, the result holds an empty dictionary. A failed remote call or any
        /// exception becomes a string-coded 500 Alert whose message starts with GetIdOfRS.
        /// </summary>
        public static ModelGetMutations GetIdOfRS(List<Mutation> mutations, string KeyFindBellon, string KeyConceptList)
        {
            try
            {
                // Если нет мутаций, то выходим с пустым результатом
                if (mutations == null || mutations.Count == 0)
                    return new ModelGetMutations();

                // Готовим для сопоставления мутации и гены
                // Перечень сопоставленных на выходе
                Dictionary<string, Mutation> mutationFind = new Dictionary<string, Mutation>();
                // Имена генов с мутациями
                Dictionary<string, Mutation> mutGenes = new Dictionary<string, Mutation>();
                // Holds distinct gene names in input order for the concept lookup. Entries without
                // a gene add none.
                List<string> geneNames = new List<string>();

                // Готовим перечень файлов для сопоставления
                // Формируется список генов и у каждого перечень мутаций
                foreach (var mutation in mutations)
                    if (mutation != null)
                    {
                        // An entry with neither code nor gene is skipped. An entry with only a
                        // gene uses the gene as its code, and that value is written back into the
                        // caller's object.
                        if (string.IsNullOrEmpty(mutation.code))
                        {
                            if (string.IsNullOrEmpty(mutation.gene))
                                continue;
                            mutation.code = mutation.gene;
                        }
                        // Alleles are upper-cased into a set, so "a" from allele1 and "A" from the
                        // alleles list collapse into one "A".
                        HashSet <string> alls = new HashSet<string>();

                        // Если одна или две мутации согласно стандарту, то обе и добавляем
                        if (!string.IsNullOrEmpty(mutation.allele1))
                            alls.Add(mutation.allele1.ToUpper());
                        if (!string.IsNullOrEmpty(mutation.allele2))
                            alls.Add(mutation.allele2.ToUpper());
                        // Если мутации указаны не согласно стандарту, а как отдельное свойство, то они теперь будут в общем списке
                        if (mutation.alleles != null && mutation.alleles.Count > 0)
                            foreach (string allele in mutation.alleles)
                                alls.Add(allele.ToUpper());

                        // Entries sharing a code merge into one: their allele sets are unioned,
                        // while gene and reference come from the first entry seen.
                        if (mutGenes.ContainsKey(mutation.code))
                        {
                            if (mutGenes[mutation.code].alleles == null)
                                mutGenes[mutation.code].alleles = alls;
                            else
                                mutGenes[mutation.code].alleles.UnionWith(alls);
                        }
                        else
                            mutGenes.Add(mutation.code, new Mutation { alleles = alls, code = mutation.code, gene = mutation.gene, reference = mutation.reference });

                        // Формируем также перечень генов для сопоставления с ResourceConcepts
                        if (!string.IsNullOrEmpty(mutation.gene) && !geneNames.Contains(mutation.gene))
                            geneNames.Add(mutation.gene);
                    }

                // Если ни одна мутация не прошла проверку, то выход с пустым результатом
                if (mutGenes.Keys.Count == 0)
                    return new ModelGetMutations { ModelMutations = new ModelMutations { Mutations = mutationFind } };

                // Находим id в UMKB
                RequestGetBelWhere req = new RequestGetBelWhere
                {
                    Key = KeyFindBellon,
                    Lib = 163,
                    Filtrs = new Dictionary<string, HashSet<string>> { { "code", new HashSet<string>(mutGenes.Keys) } }
                };

                // Функция получения элементов из связок concept_bel
                ResponseGetBelWhere res = GetBelWhere.Get(req);

                // This Alert code is compared as a string, unlike the integer code checked on the
                // concept result further down.
                if (res.Alert.code != "200")
                    throw new Exception("UMKB.GetBelWhere: " + res.Alert.message);

                // Заполняем связки между мутацией и id semantic "1683011930163"
                List<IdGenes> idGenes = new List<IdGenes>();

                HashSet<string> idMutations = new HashSet<string>();

                // A result is kept only when it has a non-empty code, a positive id, and a code
                // present in the merged input. The merged Mutation object itself goes into
                // mutationFind, so the id set here is visible in the returned dictionary.
                if (res.Result != null && res.Result.Count > 0)
                    foreach (fieldsBel fld in res.Result)
                        if (!string.IsNullOrEmpty(fld.code) && fld.id > 0)
                            if (mutGenes.ContainsKey(fld.code))
                            {
                                Mutation find = mutGenes[fld.code];
                                // The key is the numeric id with "0163" appended, so id 42 becomes
                                // "420163".
                                find.id = fld.id + "0163";
                                mutationFind.Add(find.id, find);
                                idGenes.Add(new IdGenes { IdMutation = fld.id.ToString() });
                                idMutations.Add(fld.id.ToString());
                            }

                // Looks up links whose id_a is one of the mutation ids just found. The other
                // filters are fixed values.
                RequestGetBelWhere linkReq = new RequestGetBelWhere
                {
                    Key = KeyFindBellon,
                    Lib = 157,
                    Filtrs = new Dictionary<string, HashSet<string>>
                    {
                        { "lib_a", new HashSet<string>{ "163" } },
                        { "lib_b", new HashSet<string>{ "161" } },
                        { "level", new HashSet<string>{ "1740" } },
                        { "id_a", idMutations }
                    }
                };

                // Функция получения элементов из связок concept_bel
                ResponseGetBelWhere linkRes = GetBelWhere.Get(linkReq);

                if (linkRes.Alert.code != "200")
                    throw new Exception("UMKB.GetBelWhere: " + linkRes.Alert.message);

                // Заполняем связки между мутацией и геном
                if (linkRes.Result != null && linkRes.Result.Count > 0)
                    foreach (fieldsBel fld in linkRes.Result)
                        if (!string.IsNullOrEmpty(fld.id_b) && fld.id_b != "0")
                            if (mutationFind.ContainsKey(fld.id_a + "0163"))
                                foreach (IdGenes oneGene in idGenes)
                                    if (fld.id_a == oneGene.IdMutation)
                                        oneGene.IdGen = fld.id_b;

                // Находим id в сервере Тезауруса
                GetConcepts getConcepts = new GetConcepts();
                // Searches concepts by the distinct gene names gathered earlier. Each list in
                // Concepts is then compared by exact name.
                ResultConcepts result = getConcepts.Get(new RequestConcepts
                {
                    deep = 1,
                    key = KeyConceptList,
                    texts = geneNames,
                    libs = new List<ushort> { 161 },
                    greedy = 2
                });

                if (result.alert.code != 200)
                    throw new Exception("UMKB.GetBelWhere: " + result.alert.message);

                // Entries whose gene is "-no_gene-" get no idgene. The break leaves only the
                // current concept list, so a match in a later list overwrites an earlier one. A
                // concept id of 7 gives "70161".
                foreach (var mut in mutationFind)
                {
                    if (mut.Value.gene == "-no_gene-")
                        continue;
                    foreach (var concepts in result.Concepts)
                    {
                        if (concepts.Count < 1)
                            continue;
                        foreach (var concept in concepts)
                            if (mut.Value.gene == concept.name)
                            {
                                mut.Value.idgene = concept.id.ToString() + "0161";
                                break;
                            }
                    }
                }
                // On success the Alert keeps its default 200. An empty input returns no
                // ModelMutations at all, which is not the same as an empty dictionary.
                return new ModelGetMutations { ModelMutations = new ModelMutations { Mutations = mutationFind } };
            }
            catch (Exception ex)
            {
                return new ModelGetMutations
                {
                    Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "GetIdOfRS: " + ex.Message }
                };
            }
        }

        /// <summary>
        /// Runs the synchronous lookup on a thread-pool thread. Errors still arrive inside the
        /// returned Alert, not as a faulted task.
        /// </summary>
        public static async Task<ModelGetMutations> GetIdOfRSAsync(List<Mutation> mutations, string KeyFindBellon, string KeyConceptList)
        {
            return await Task.Run(() => { return GetIdOfRS(mutations, KeyFindBellon, KeyConceptList); });
        }

        /// <summary>
        /// Merges MSet into the stored mutations as SetPatientMutations does; a failure comes back
        /// as the exception, success as null.
        /// </summary>
        public static async Task<Exception> UpSertPatientMutationsAsync(ulong PatientId, Dictionary<string, Mutation> MSet)
        {
            var result = await Task.Run(() => { return SetPatientMutations(PatientId.ToString(), MSet); });
            // A null Alert counts as success here, as does Code "200".
            return result.Alert != null && result.Alert.Code != "200" ? new Exception(result.Alert.Message) : null;
        }

        /// <summary>
        /// Returns a 500 Alert if the database object cannot be created and a 400 Alert if
        /// PatientId is not an unsigned integer. Otherwise it returns whatever Select produced.
        /// </summary>
        public static ModelGetMutations GetPatientMutations(string PatientId)
        {
            // Retries construction after a failed attempt in the static constructor. Both checks
            // return the same 500 Alert.
            if (DBMutation == null)
            {
                var alert = Initialize();
                if (alert != null && alert.code != 200)
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "PostgreSQL connect failed" } };
                if (DBMutation == null)
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "PostgreSQL connect failed" } };
            }
            try
            {
                ulong id;
                if (ulong.TryParse(PatientId, out id))
                {
                    // The storage key drops the last four digits, so 1234567890 becomes 123456.
                    // The write methods use the same division, which lets reads find what they
                    // stored.
                    long storageId = (long)(id / 10000);
                    var result = DBMutation.Select(storageId);
                    // An empty stored set clears the patient's genpassport flag. A non-empty one
                    // leaves the flag unchanged.
                    if (result.ModelMutations.Mutations.Count < 1)
                    {
                        Patients.UpdateGenpassportExist(PatientId, false);
                    }
                    return result;
                }
                else
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "400", level = "error", message = "GetPatientMutations: Args not correct" } };
            }
            catch (Exception err)
            {
                return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = err.Message } };
            }
        }
        public static async Task<ModelGetMutations> GetPatientMutationsAsync(string PatientId)
        {
            return await Task.Run(() => { return GetPatientMutations(PatientId); });
        }

        /// <summary>
        /// Replaces the stored set in full. The returned result carries only the Alert from
        /// InsertReplace, with no mutations.
        /// </summary>
        public static ModelGetMutations AddPatientMutations(string PatientId, Dictionary<string, Mutation> MSet)
        {
            if (DBMutation == null)
            {
                var alert = Initialize();
                if (alert != null && alert.code != 200)
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "PostgreSQL connect failed" } };
                if (DBMutation == null)
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "PostgreSQL connect failed" } };
            }
            try
            {
                ulong id;
                if (ulong.TryParse(PatientId, out id))
                {
                    // Uses the same storage key as GetPatientMutations, so a later read finds this
                    // set.
                    long storageId = (long)(id / 10000);
                    // The whole set replaces what is stored. Once the insert succeeds, the passport
                    // flag follows whether the stored set holds any mutation.
                    var result = DBMutation.InsertReplace(new ModelMutations { Id = storageId.ToString(), Mutations = MSet });
                    if (result.Code == "200")
                        Patients.UpdateGenpassportExist(PatientId, MSet != null && MSet.Count > 0);
                    return new ModelGetMutations { Alert = result };
                }
                else
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "400", level = "error", message = "AddPatientMutations: Args not correct" } };
            }
            catch (Exception err)
            {
                return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = err.Message } };
            }
        }
        /// <summary>
        /// Writes through InsertUpdate and returns both its Alert and its mutations. The
        /// genpassport flag follows the mutation count in what InsertUpdate returns, not in MSet,
        /// and is set whatever the Alert code.
        /// </summary>
        public static ModelGetMutations SetPatientMutations(string PatientId, Dictionary<string, Mutation> MSet)
        {
            if (DBMutation == null)
            {
                var alert = Initialize();
                if (alert != null && alert.code != 200)
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "PostgreSQL connect failed" } };
                if (DBMutation == null)
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = "PostgreSQL connect failed" } };
            }
            try
            {
                ulong id;
                if (ulong.TryParse(PatientId, out id))
                {
                    long storageId = (long)(id / 10000);
                    var Model = new ModelMutations { Id = storageId.ToString(), Mutations = MSet };
                    var result = DBMutation.InsertUpdate(Model);
                    if (result.ModelMutations.Mutations.Count > 0)
                    {
                        Patients.UpdateGenpassportExist(PatientId, true);
                    }
                    else
                    {
                        Patients.UpdateGenpassportExist(PatientId, false);
                    }
                    return new ModelGetMutations { Alert = result.Alert, ModelMutations = result.ModelMutations };
                }
                else
                    return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "400", level = "error", message = "AddPatientMutations: Args not correct" } };
            }
            catch (Exception err)
            {
                return new ModelGetMutations { Alert = new UMKBNeedStuff.Alert { code = "500", level = "error", message = err.Message } };
            }
        }
    }
}
