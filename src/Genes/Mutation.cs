/*
 * Stores each patient's mutations as one jsonb object, keyed by mutation key, in a single
 * patient_mutations row per id. The constructor builds a connection pool and runs the embedded
 * mutations.sql script before any other call can be made. Select reads one row. InsertReplace and
 * InsertUpdate both go through Write, an upsert in which only the SQL expression for the new
 * mutations column differs, and both return the row the database stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using UMKBCoreAPI.Models.Api.Responses;
using ValteVik.Models;
using MutationItem = ECPLib.Common.Patient.Models.Mutation;

namespace ValteVik.Genes
{
    /// <summary>
    /// PostgreSQL store of patient mutations: one row a patient, the mutations as jsonb by key.
    /// The constructor connects and applies mutations.sql; errors are thrown.
    /// </summary>
    public class Mutation
    {
        /// <summary>
        /// Shared by all methods; each command created from it gets a connection from this pool
        /// when it runs.
        /// </summary>
        private readonly NpgsqlDataSource DataSource;

        public Mutation(SQLConnect connect)
        {
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = connect.Address,
                Port = (int)connect.Port,
                Username = connect.User,
                Password = connect.Password,
                Database = connect.Base
            };
            DataSource = NpgsqlDataSource.Create(builder);
            // The script is looked up by its exact resource name; if that name does not match, the
            // stream is null and the constructor throws.
            using (var reader = new StreamReader(typeof(Mutation).Assembly.GetManifestResourceStream("ValteVik.Genes.mutations.sql")))
            using (var cmd = DataSource.CreateCommand(reader.ReadToEnd()))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The stored mutations of a patient; an empty set when none are stored.
        /// </summary>
        public ModelGetMutations Select(long id)
        {
            using (var cmd = DataSource.CreateCommand("SELECT mutations::text, update_date FROM patient_mutations WHERE id = $1"))
            {
                cmd.Parameters.AddWithValue(id);
                using (var reader = cmd.ExecuteReader())
                {
                    var model = new ModelMutations { Id = id.ToString() };
                    // With no row, only Id is set; Mutations and UpdateDate keep the defaults of
                    // ModelMutations.
                    if (reader.Read())
                    {
                        model.Mutations = JsonConvert.DeserializeObject<Dictionary<string, MutationItem>>(reader.GetString(0));
                        model.UpdateDate = reader.GetDateTime(1);
                    }
                    return new ModelGetMutations { ModelMutations = model };
                }
            }
        }

        /// <summary>
        /// Replaces the patient's whole set; a failure comes back as a 500 alert.
        /// </summary>
        public Alert InsertReplace(ModelMutations model)
        {
            try
            {
                // EXCLUDED.mutations is the value just offered, so on conflict the stored set is
                // overwritten whole.
                Write(model, "EXCLUDED.mutations");
                return new Alert { Code = "200", Level = "success" };
            }
            catch (Exception ex)
            {
                return new Alert { Code = "500", Level = "error", Message = "Mutation.InsertReplace: " + ex.Message };
            }
        }

        /// <summary>
        /// Merges the given mutations into the stored set by key (given ones win) and returns the result.
        /// </summary>
        public ModelGetMutations InsertUpdate(ModelMutations model)
        {
            // The jsonb || operator merges top-level keys with the right side winning, so a stored
            // {a:1,b:2} merged with a given {b:3} becomes {a:1,b:3}.
            return new ModelGetMutations { ModelMutations = Write(model, "patient_mutations.mutations || EXCLUDED.mutations") };
        }

        private ModelMutations Write(ModelMutations model, string merged)
        {
            // A non-numeric Id throws here, before any SQL runs. InsertReplace turns this into a
            // 500 alert; InsertUpdate lets the exception propagate.
            long id = long.Parse(model.Id);
            using (var cmd = DataSource.CreateCommand(
                "INSERT INTO patient_mutations (id, mutations, update_date) VALUES ($1, $2, $3) " +
                "ON CONFLICT (id) DO UPDATE SET mutations = " + merged + ", update_date = EXCLUDED.update_date " +
                "RETURNING mutations::text, update_date"))
            {
                cmd.Parameters.AddWithValue(id);
                // A null set is written as an empty object, so InsertReplace with null clears the
                // patient's mutations and InsertUpdate with null leaves them unchanged.
                cmd.Parameters.AddWithValue(NpgsqlDbType.Jsonb, JsonConvert.SerializeObject(model.Mutations ?? new Dictionary<string, MutationItem>()));
                cmd.Parameters.AddWithValue(DateTime.UtcNow);
                using (var reader = cmd.ExecuteReader())
                {
                    // An upsert with RETURNING yields exactly one row, so the returned model
                    // carries the value the database actually stored after the merge.
                    reader.Read();
                    return new ModelMutations
                    {
                        Id = model.Id,
                        Mutations = JsonConvert.DeserializeObject<Dictionary<string, MutationItem>>(reader.GetString(0)),
                        UpdateDate = reader.GetDateTime(1)
                    };
                }
            }
        }
    }
}
