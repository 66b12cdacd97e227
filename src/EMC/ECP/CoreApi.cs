namespace ValteVik.EMC.ECP
{
    /// <summary>
    /// Nothing here assigns UmkbApi, so it stays null until it is set from outside.
    /// </summary>
    public static class CoreApi
    {
        /// <summary>
        /// Внешний интерфейс для работы с НСИ,Справочниками и словарями - самелл бизнес логик
        /// </summary>
        public static UMKBCoreAPI.Interfaces.IUmkbApiInterface UmkbApi { get; set; }


    }
}
