using System.Collections.Generic;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
	/// <summary>
	/// MIS Patient request
	/// </summary>
	public class MISPatientsRequestGet
	{
		/// <summary>
		/// permit - разрешение на выполнение (его id и ответы)
		/// </summary>
		public Permit permit { get; set; }

		/// <summary>
		/// Id mis
		/// </summary>
		public string IdMis { get; set; }

		/// <summary>
		/// id в данной МИС
		/// </summary>
		public List<string> MISIds { get; set; }
	}
}
