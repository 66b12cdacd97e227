using System.Collections.Generic;
using UMKBRequests.DataContainer.Billing;

namespace ValteVik.EMC.Requests
{
    /// <summary>
    /// LIST REQUEST to find user's documents
    /// </summary>
    public class ListRequest
    {
        /// <summary>
        /// Уровень работы по поиску документов 0-только общие документы, 1-только страниц профилей, 2-только библиотека, 3-iBank2UDocSet
        /// </summary>
        public int? mode { get; set; }

        /// <summary>
        /// Глубина работы алгоритма построения пользовательского документа (0=user library, 1=docums only, 2=docums&chapters, 3=document)
        /// </summary>
        public int deep { get; set; } = 1;

        /// <summary>
        /// Фильтр по типам возвращаемых документов (например {"Y"} to load user-doc only)
        /// </summary>
        public List<string> typefilter { get; set; }

        /// <summary>
        /// Biblionetwork id of medical library
        /// </summary>
        public List<string> bigids { get; set; }

        /// <summary>
        ///	Список id библиотек
        /// </summary>
        public List<Libid> libIds { get; set; }

        /// <summary>
        /// permit - разрешение на выполнение (его id и ответы)
        /// </summary>
        public Permit permit { get; set; } = new Permit();
    }

    /// <summary>
    /// Library id class
    /// </summary>
    public class Libid
    {
		/// <summary>
		/// Библиотека
		/// </summary>
		public ushort? lib { get; set; }

		/// <summary>
		/// Id
		/// </summary>
		public uint? id { get; set; }
	}
}
