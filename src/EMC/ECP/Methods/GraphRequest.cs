/*
 * Builds RequestGetSemanticBigId objects that describe graph queries, one static factory per kind
 * of link; nothing here sends a request. Each factory fills the same fields: the caller's locale,
 * key and id list, a fixed Lib list, a fixed Level list, a direction from the nested Route enum
 * cast to short, a depth and, in most cases, a SelectLevelB set. The one-way XFromY factories come
 * in pairs that differ in direction and in the SelectLevelB values they keep. The X_Y factories
 * take the direction from the caller and use a set that covers the values of both matching one-way
 * factories. No state is shared between calls, so they can be made in any order.
 */
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using System.Collections.Generic;
using UMKBCoreAPI.Models.Databases.Umkb;





namespace ValteVik.EMC.ECP.Methods
{
	/// <summary>
	/// The class has no fields, and every method builds its request from scratch. A change to one
	/// returned object therefore never reaches a later call's result.
	/// </summary>
	public static class GraphRequest
	{

		#region Dictionaries


		#region Мобилизованные



		/// <summary>
		/// Queries level 1605 with Route.Back and keeps only SelectLevelB value 248, the one value
		/// absent from DVFromDVK's Front set. Together the two one-way sets give {241, 246, 248,
		/// 254, 249, 239}, which is exactly what DVK_DV uses.
		/// </summary>
		public static RequestGetSemanticBigId DVKFromDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			// libid is copied through the List<string> constructor, so a null libid throws
			// ArgumentNullException before any request exists, and an empty sequence yields an
			// empty LibId list. Every builder in this class sets Tool to an empty list, Processing
			// to an empty string and Binarization to 0.
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1605 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 248 }
			};
		}

		/// <summary>
		/// Counterpart of DVKFromDV over the same Lib and Level, but with Route.Front and the five
		/// values 241, 246, 254, 249 and 239.
		/// </summary>
		public static RequestGetSemanticBigId DVFromDVK(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1605 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241,246, 254,249, 239 }
			};
		}

		/// <summary>
		/// The route comes from the caller, so one call can stand in for either one-way query, or
		/// for Route.Both. The six-value set joins both one-way sets, so choosing Back here keeps
		/// more values than DVKFromDV does. Deep stays at 1.
		/// </summary>
		public static RequestGetSemanticBigId DVK_DV(IEnumerable<string> libid, Route route, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1605 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239 }
			};
		}
		/// <summary>
		/// Same request as the four-argument DVK_DV except that Deep is taken from the caller. No
		/// range check is made, so a zero or negative depth reaches the request unchanged.
		/// </summary>
		public static RequestGetSemanticBigId DVK_DV(IEnumerable<string> libid, Route route, short deep, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1605 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = deep,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239 }
			};
		}


		/// <summary>
		/// Queries level 1621 with Route.Back and keeps the six values 241, 246, 248, 254, 249 and
		/// 239, the same set that DVFromFG and DVFromTN use on their levels.
		/// </summary>
		public static RequestGetSemanticBigId DVFromAtx(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> {241,246,248,254,249,239}
			};
		}



		/// <summary>
		/// Front counterpart of DVFromAtx on level 1621, keeping only 252, 189 and 283. AtxFGFromDV
		/// and FGFromDV keep this same three-value set.
		/// </summary>
		public static RequestGetSemanticBigId AtxFromDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 252, 189, 283 }
			};
		}

		/// <summary>
		/// The route comes from the caller, and the nine values are DVFromAtx's six followed by
		/// AtxFromDV's three, so either direction keeps what the matching one-way query would keep.
		/// </summary>
		public static RequestGetSemanticBigId DV_ATX(IEnumerable<string> libid, Route route, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254,249,239,252, 189, 283 }
			};
		}
		/// <summary>
		/// Differs from the four-argument DV_ATX only in passing the caller's depth through as
		/// Deep.
		/// </summary>
		public static RequestGetSemanticBigId DV_ATX(IEnumerable<string> libid, Route route, short deep, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = deep,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 252, 189, 283 }
			};
		}

		/// <summary>
		/// Like DVFromAtx, but Level holds both 1621 and 1601, so a single request spans the two
		/// levels.
		/// </summary>
		public static RequestGetSemanticBigId DVFromAtxFG(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621, 1601 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239 }
			};
		}

		/// <summary>
		/// Front query over levels 1621 and 1601 that keeps the three values 252, 189 and 283.
		/// </summary>
		public static RequestGetSemanticBigId AtxFGFromDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621, 1601 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 252, 189, 283 }
			};
		}

		/// <summary>
		/// Adds level 1606 to AtxFGFromDV's two levels. The filter flag decides whether a
		/// SelectLevelB set is assigned at all.
		/// </summary>
		public static RequestGetSemanticBigId AtxFGFDFromDV(IEnumerable<string> libid, string lang, bool filter, string KeyGraph)
		{
			var req = new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621, 1601,1606 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1
			};
			// When filter is true, the set is the usual three values plus 243. When filter is
			// false, SelectLevelB is never assigned and keeps whatever the request type gives that
			// property.
			if (filter)
				req.SelectLevelB = new HashSet<ushort> { 252, 189, 283,243 };
			return req;
		}

		/// <summary>
		/// Levels 1621 and 1601 with the route from the caller. The nine values cover both
		/// DVFromAtxFG and AtxFGFromDV.
		/// </summary>
		public static RequestGetSemanticBigId DV_ATXFG(IEnumerable<string> libid, Route route, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621, 1601 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 252, 189, 283 }
			};
		}
		/// <summary>
		/// Unlike the four-argument DV_ATXFG, this overload also sets Text to an empty string. Its
		/// Deep comes from the caller.
		/// </summary>
		public static RequestGetSemanticBigId DV_ATXFG(IEnumerable<string> libid, Route route,short deep,string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1621, 1601 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = deep,
				Text = string.Empty,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 252, 189, 283 }
			};
		}

		/// <summary>
		/// Queries level 1601 with Route.Back and keeps the six-value set.
		/// </summary>
		public static RequestGetSemanticBigId DVFromFG(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1601 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241,246,248,254,249,239 }
			};
		}

		/// <summary>
		/// Queries level 1601 with Route.Front and keeps the three values 252, 189 and 283.
		/// </summary>
		public static RequestGetSemanticBigId FGFromDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1601 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 252, 189, 283 }
			};
		}



		/// <summary>
		/// Level 1601 with the route from the caller and the nine values of DVFromFG and FGFromDV
		/// together, at depth 1.
		/// </summary>
		public static RequestGetSemanticBigId DV_FG(IEnumerable<string> libid, Route route, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1601 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 252, 189, 283 }
			};
		}

		/// <summary>
		/// Same as the four-argument DV_FG, with the caller's depth as Deep.
		/// </summary>
		public static RequestGetSemanticBigId DV_FG(IEnumerable<string> libid, Route route, short deep, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1601 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = deep,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 252, 189, 283 }
			};
		}

		/// <summary>
		/// Queries level 1600 with Route.Back and keeps the six-value set.
		/// </summary>
		public static RequestGetSemanticBigId DVFromTN(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1600 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241,246,248,254,249,239 }
			};
		}

		/// <summary>
		/// Queries level 1600 with Route.Front and keeps five values, 240, 343, 342, 341 and 340,
		/// which appear only on this level in the class.
		/// </summary>
		public static RequestGetSemanticBigId TNFromDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1600 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 240, 343, 342, 341, 340 }
			};
		}
		/// <summary>
		/// Same as TNFromDV, except that the caller's set is used as SelectLevelB in place of the
		/// fixed five values. No check is made, so a null filter is passed through as it is.
		/// </summary>
		public static RequestGetSemanticBigId TNFromDV(IEnumerable<string> libid, HashSet<ushort> filter, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1600 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				SelectLevelB = filter
			};
		}





		/// <summary>
		/// The eleven values are DVFromTN's six followed by TNFromDV's five. Text is set to an
		/// empty string, and Deep is fixed at 1.
		/// </summary>
		public static RequestGetSemanticBigId DV_TN(IEnumerable<string> libid, Route route, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1600 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = 1,
				Text = string.Empty,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 240, 343, 342, 341, 340 }
			};
		}

		/// <summary>
		/// The four-argument DV_TN with the caller's depth.
		/// </summary>
		public static RequestGetSemanticBigId DV_TN(IEnumerable<string> libid, Route route, short deep, string lang, string KeyGraph)
		{
			// Apart from Deep, this matches the four-argument DV_TN, so a change to its level or
			// value set has to be made in both overloads to keep them alike.
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1600 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = deep,
				Text = string.Empty,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254, 249, 239, 240, 343, 342, 341, 340 }
			};
		}



		/// <summary>
		/// Queries level 1604 with Route.Front, not Back as the other DVFrom builders do. It keeps
		/// the four values 241, 246, 248 and 254 and sets Text to an empty string.
		/// </summary>
		public static RequestGetSemanticBigId DVFromGNDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1604 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1,
				Text = string.Empty,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248,254}
			};
		}

		/// <summary>
		/// Queries level 1604 with Route.Back, keeping only value 239 and setting Text to an empty
		/// string.
		/// </summary>
		public static RequestGetSemanticBigId GNDVFromDV(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1604 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = 1,
				Text = string.Empty,
				SelectLevelB = new HashSet<ushort> { 239 }
			};
		}

		/// <summary>
		/// The route comes from the caller. The six values cover DVFromGNDV's four plus
		/// GNDVFromDV's 239, and they also include 249, which neither one-way builder keeps.
		/// </summary>
		public static RequestGetSemanticBigId DV_GNDV(IEnumerable<string> libid, Route route, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1604 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = 1,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254,249,239 }
			};
		}

		/// <summary>
		/// Same as the four-argument DV_GNDV, but takes Deep from the caller.
		/// </summary>
		public static RequestGetSemanticBigId DV_GNDV(IEnumerable<string> libid, Route route, short deep, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1604 },
				LibId = new List<string>(libid),
				Route = (short)route,
				Deep = deep,
				SelectLevelB = new HashSet<ushort> { 241, 246, 248, 254,249,239 }
			};
		}



		#endregion














		#region InterAction

		/// <summary>
		/// взаимодействие
		/// </summary>
		public static RequestGetSemanticBigId InterAction(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			// Queries level 1617 under Lib 52 in both directions at depth 1. No SelectLevelB is
			// assigned, so no value filter is set here.
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 52 },
				Binarization = 0,
				Level = new List<ushort> { 1617 },
				LibId = new List<string>(libid),
				Route = (short)Route.Both,
				Deep = 1
			};
		}

		/// <summary>
		/// Uses an empty Lib list instead of 52 and queries the three levels 1300, 1502 and 1626 in
		/// both directions, with no SelectLevelB.
		/// </summary>
		public static RequestGetSemanticBigId InterActionLibrary(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> {  },
				Binarization = 0,
				Level = new List<ushort> { 1300,1502 ,1626},
				LibId = new List<string>(libid),
				Route = (short)Route.Both,
				Deep = 1
			};
		}
		#endregion



		#region Parents

		/// <summary>
		/// Родители
		/// </summary>
		public static RequestGetSemanticBigId Parents(IEnumerable<string> libid, short deep, string lang, string KeyGraph)
		{
			// Walks levels 1050 and 1051 with Route.Back to the caller's depth, with an empty Lib
			// list and no value filter.
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { },
				Binarization = 0,
				Level = new List<ushort> { 1050, 1051 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = deep
			};
		}
		/// <summary>
		/// Same query as the three-argument Parents, plus the caller's filter as SelectLevelB and
		/// invis as InvisibleLevelB. Both sets are used as given, with no null check.
		/// </summary>
		public static RequestGetSemanticBigId Parents(IEnumerable<string> libid, short deep, HashSet<ushort> filter,HashSet<ushort> invis, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { },
				Binarization = 0,
				Level = new List<ushort> { 1050, 1051 },
				LibId = new List<string>(libid),
				Route = (short)Route.Back,
				Deep = deep,
				SelectLevelB =filter,
				InvisibleLevelB =invis
			};
		}
		#endregion













		/// <summary>
		/// Queries levels 1623 and 1617 in both directions with an empty Lib list. Level 1617 is
		/// also queried by InterAction, which restricts Lib to 52.
		/// </summary>
		public static RequestGetSemanticBigId Contraindications(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { },
				Binarization = 0,
				Level = new List<ushort> { 1623, 1617 },
				LibId = new List<string>(libid),
				Route = (short)Route.Both,
				Deep = 1
			};
		}






		/// <summary>
		/// MKB10Nozology
		/// </summary>
		public static RequestGetSemanticBigId MKB10Nozology(IEnumerable<string> libid, string lang, string KeyGraph)
		{
			// The only builder that uses Lib 61. It queries level 1000 with Route.Front at depth 1
			// and sets no value filter.
			return new RequestGetSemanticBigId
			{
				Locale = lang,
				Key = KeyGraph,
				Tool = new List<ushort>(),
				Processing = string.Empty,
				Lib = new List<ushort> { 61 },
				Binarization = 0,
				Level = new List<ushort> { 1000 },
				LibId = new List<string>(libid),
				Route = (short)Route.Front,
				Deep = 1
			};
		}

		#endregion


		#region Enums

		/// <summary>
		/// Because the underlying type is short, the builders' (short) casts give 0, 1 or 2 without
		/// loss. An undefined value such as (Route)5 would also pass through the casts unchecked.
		/// </summary>
		public enum Route : short
		{
			Front = 0, //Вперед
			/// <summary>
			/// Among the builders with a fixed route, only InterAction, InterActionLibrary and
			/// Contraindications use Both.
			/// </summary>
			Both = 1, //В обоих направлениях
			Back = 2 //Назад
		}
		#endregion



	}
}
