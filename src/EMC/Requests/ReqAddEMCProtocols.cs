using System.Collections.Generic;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
	/// <summary>
	/// Объект-запрос, используемый в методах: AddProto, AddProtoLpu, AddProtoTest и AddProtoDev
	/// </summary>
	public class ReqAddEMCProtocols
	{
		/// <summary>
		/// permit - разрешение на выполнение (его id и ответы)
		/// </summary>
		public Permit permit { get; set; }
		/// <summary>
		/// Протоколы
		/// </summary>
		public List<EMCProtoM> protocols { get; set; }
	}
}
