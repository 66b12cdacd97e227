using UMKBCoreAPI.Models.Api.Responses.Shared;
using UMKBRequests;

namespace ValteVik.EMC.Responses
{
	/// <summary>
	/// Общий ответ на любой запрос
	/// </summary>
	public class ResponseСrObj
	{
		/// <summary>
		/// Сообщение об обработке запроса
		/// </summary>
		public Alert alerts { get; set; }
		/// <summary>
		/// mstat - объект ответа, результат работы сервера при обработке запроса
		/// </summary>
		public ResultModeling mstat { get; set; }
	}
}
