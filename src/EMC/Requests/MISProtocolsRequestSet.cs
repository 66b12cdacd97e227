using System.Collections.Generic;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
	/// <summary>
	/// MIS Protocol request
	/// </summary>
	class MISProtocolsRequestSet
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
		/// протоколы
		/// </summary>
		public List<EMCProtoM> Protocols { get; set; }
	}
}
