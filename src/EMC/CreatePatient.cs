/*
 * Describes a create-patient payload: the lpu and doc string lists start empty, and patient starts
 * as a Patient already filled with fixed sample values, so a newly built instance can be sent
 * without further setup.
 */
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using ValteVik.EMC.Requests;
using ValteVik.EMC.Responses;
using ValteVik.EMC.ToControllers;
using System.Collections.Generic;

namespace ValteVik.EMC
{
    public class CreatePatient
    {
        public List<string> lpu { get; set; } = new List<string>();
           
        public List<string> doc { get; set; } = new List<string>();
 

        /// <summary>
        /// Each new instance gets its own Patient and lists, so change these defaults on the
        /// instance before sending it.
        /// </summary>
        public Patient patient { get; set; } = new Patient()
        {
            allergy = new List<Concept>(),
            birthdate = 111111111111111111,
            disease = new List<Concept>(),
            co_disease = new List<Concept>(),
            driving = true,
            gestation = 22,
            growth = 125,
            lactation = true,
            pregnancy = true,
            sex = "femail",
            trimester = 2,
            weight = 44
        };

        public CreatePatient()
        {

        }
    }




}
