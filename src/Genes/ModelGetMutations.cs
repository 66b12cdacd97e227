/*
 * Reply model pairing a patient's mutations with an alert that defaults to success code 200.
 */
using System;
using System.Collections.Generic;
using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.Genes
{
    public class ModelGetMutations
    {
        /// <summary>
        /// Left null by default, unlike Alert, so readers must check it.
        /// </summary>
        public ModelMutations ModelMutations { get; set; }
        public Alert Alert { get; set; } = new Alert() { Code = "200", Level = "success" };
    }
    public class ModelMutations
    {
        public string Id { get; set; }
        /// <summary>
        /// Starts empty, never null, so entries can be added without a check.
        /// </summary>
        public Dictionary<string, ECPLib.Common.Patient.Models.Mutation> Mutations { get; set; } = new Dictionary<string, ECPLib.Common.Patient.Models.Mutation>();
        public DateTime? UpdateDate { get; set; }
    }
}
