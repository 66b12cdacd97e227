/*
 * Holds the service key and the production and dev endpoint URLs that CheckEmailPatient uses for
 * email lookups.
 */
namespace ValteVik.EMC.ClassLib.CmmnMethods
{
	public static class ConstsBilly
	{
		internal static string KeyCM = "<API_KEY>";
		
		public static string getUserInfoByEmail = "https://cs.userservice.example/api/user/getUserInfoByEmail";
		
		public static string getUserInfoByEmailDev = "https://csdev.userservice.example/api/user/getUserInfoByEmail";
	}
}
