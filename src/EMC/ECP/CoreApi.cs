namespace ValteVik.EMC.ECP
{
    /// <summary>
    /// The same client as ValteVik.EMC.CoreApi, which EMC_instanse.InitBox sets.
    /// </summary>
    public static class CoreApi
    {
        /// <summary>
        /// Внешний интерфейс для работы с НСИ,Справочниками и словарями - самелл бизнес логик
        /// </summary>
        public static UMKBCoreAPI.Interfaces.IUmkbApiInterface UmkbApi { get => ValteVik.EMC.CoreApi.UmkbApi; set => ValteVik.EMC.CoreApi.UmkbApi = value; }


    }
}
