/*
 * Builds a patient identity string: the three name parts joined by spaces, then a pipe, the birth
 * date as dd_MM_yyyy, another pipe and the email.
 */
using System;

namespace ValteVik.EMC
{
    public static class EMCUtils
    {
        public static string MakeName(ECPLib.Common.Patient.Models.Patient Pat)
        {
            // Writes the result into Pat.name as well as returning it. With no birthdate, the date
            // segment is empty, which gives two adjacent pipes.
            if (Pat.birthdate != null)
            {
                var birth = SMCommonUtils.Converter.Int64ToDateTime(Pat.birthdate.Value);
                Pat.name = Pat.lastname + " " + Pat.firstname + " " + Pat.patronymic + "|" + birth.ToString("dd_MM_yyyy") + "|" + Pat.email;
            }

            else
            {
                Pat.name = Pat.lastname + " " + Pat.firstname + " " + Pat.patronymic + "||" + Pat.email;
            }


            return Pat.name;
        }

        public static string MakeName(string firstname, string secondname, string patronymic, DateTime bdate, string email)
        {
            return firstname + " " + secondname + " " + patronymic + "|" + bdate.ToString("dd_MM_yyyy") + "|" + email;
        }
    }
}
