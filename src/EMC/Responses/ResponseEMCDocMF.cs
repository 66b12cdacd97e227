using ValteVik.EMC.Requests;
using System.Collections.Generic;
using UMKBRequests;

namespace ValteVik.EMC.Responses
{
	/// <summary>
	/// Ответ на запросы GetDocCmmnMFT и GetDocCmmnMF, где docs - список протоколов 
	/// </summary>
	public class ResponseEMCDocMF
	{
		/// <summary>
        /// протоколы
        /// </summary>
        public List<EMCProtoM> docs { get; set; }

        /// <summary>
        /// Сообщение об обработке запроса
        /// </summary>
        public Alert alert { get; set; }
    }
}
