/*
 * Carries a Permit and a list of EMCFreeProtocolUnit items as public fields, with no logic.
 */
using System.Collections.Generic;
using ValteVik.EMC.Models;
using ECPLib;
using UMKBNeedStuff.DataContainer;
using UMKBNeedStuff.DataContainer.Billing;
using UMKBRequests.RequestContainer;

namespace ValteVik.EMC.Requests
{
    public class RequestAddDocumentsFree
    {
        public Permit permit;

        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns a list.
        /// </summary>
        public List<EMCFreeProtocolUnit> documents;
    }
}
