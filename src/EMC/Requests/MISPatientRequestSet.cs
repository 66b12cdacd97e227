using ECPLib.Common.Patient.Models;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
	/// <summary>
	/// MIS Patient request
	/// </summary>
	class MISPatientRequestSet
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
		/// Patient element
		/// </summary>
		public Patient patient { get; set; }
	}
}
