using System.Collections.Generic;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
	/// <summary>
	/// Request for protocols of one MIS named by IdMis; MISIds are that MIS's own ids.
	/// </summary>
	public class MISProtocolsRequestGet
	{
		/// <summary>
		/// permit - разрешение на выполнение (его id и ответы)
		/// </summary>
		public Permit permit { get; set; }

		/// <summary>
		/// Id MIS
		/// </summary>
		public string IdMis { get; set; }

		/// <summary>
		/// id в данной МИС
		/// </summary>
		public List<string> MISIds { get; set; }
	}
}
