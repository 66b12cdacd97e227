namespace ValteVik.EMC {

    using System.Collections.Generic;

    /// <summary>
    /// Класс констант для обращения к базе ЭМК и обработки данных по ЭМК из Клиента.
    /// Глобальные константы и начала номеров справочников. Цифровые значения должны соответствовать значениям на сервере ЭМК.
    /// </summary>
    public static class EDConsts {

        /// <summary>
        /// type_library ID Пациентов = 119
        /// </summary>
        internal static ushort patLib = 119;

        /// <summary>
        /// type_library ID Документы пациентов = 120
        /// </summary>
        internal static ushort docLib = 120;

        /// <summary>
        /// type_library ID Лечебные учреждения = 121
        /// </summary>
        internal static ushort lpuLib = 121;

        /// <summary>
        /// type_library  Лечебные учреждения Сатурн = 912
        /// </summary>
        internal static List<ushort> satLib = new List<ushort>
                { 912 };

        /// <summary>
        /// type_library ID Лист ЛФ
        /// </summary>
        internal static List<ushort> fterLib = new List<ushort>
                { 34 };

        /// <summary>
        /// type_library Макеты протоколов = 81
        /// </summary>
        internal static List<ushort> protoLib = new List<ushort>
                {
                81
                };

        internal static ushort proto1Lib = 0;

        internal static ushort proto2Lib = 0;

        /// <summary>
        /// 3002 level Протокол
        /// </summary>
        internal static ushort PR_level = 3002;

        /// <summary>
        /// 113 lib Протокол
        /// </summary>
        internal static ushort PR_lib = 113;

        /// <summary>
        /// 3002 level Лист ЛФ
        /// </summary>
        internal static ushort FT_level = 3002;

        /// <summary>
        /// 113 lib Лист ЛФ
        /// </summary>
        internal static ushort FT_lib = 113;

        /// <summary>
        /// Параметры из библиотек  25 Показатели, 44 Лаб. исслед., 11 Объективные, 57 Инструм. исслед.
        /// </summary>
        internal static List<ushort> Proto_LibsParam = new List<ushort>
        { 25, 44, 11, 57};

        /// <summary>
        /// события из библиотек  25 Показатели, 44 Лаб. исслед.
        /// </summary>
        internal static List<ushort> Proto_LibsEvent = new List<ushort>
        { 25, 44 };

        /// <summary>
        /// 3010 level Дневник Внимание
        /// </summary>
        internal static List<ushort> FT_DV_levels = new List<ushort>
                {
                    237, 239, 240, 241, 246, 247, 248, 249, 280, 281
                };

        /// <summary>
        /// 3010 level
        /// </summary>
        internal static ushort FT_DV_level = 3010;

        /// <summary>
        /// 3012 level Лист Лформен Бд Бе В таблицах от дат. Делать привязку к дате мониторинга.
        /// </summary>
        internal static List<ushort> FT_LF_levels = new List<ushort>
                { 245 };

        /// <summary>
        /// 3012 level
        /// </summary>
        internal static ushort FT_LF_level = 3012;

        /// <summary>
        /// 3013 level Лист Сопутствующая терапия
        /// </summary>
        internal static List<ushort> FT_SP_levels = new List<ushort>
                { 256 };

        /// <summary>
        /// 3013 level
        /// </summary>
        internal static ushort FT_SP_level = 3013;

        /// <summary>
        /// 3011 level Препарат у пациента, доза за прием
        /// </summary>
        internal static List<ushort> FT_Dose_levels = new List<ushort>
                {   260 };

        /// <summary>
        /// 3011 level Препарат у пациента, доза за прием
        /// </summary>
        internal static ushort FT_Dose_level = 3011;

        /// <summary>
        /// 3014 level Ответственный за прием
        /// </summary>
        internal static List<ushort> FT_Order_levels = new List<ushort>
                { 257 };

        /// <summary>
        /// 3014 level
        /// </summary>
        internal static ushort FT_Order_level = 3014;

        /// <summary>
        /// 3015 level длительность приема
        /// </summary>
        internal static List<ushort> FT_Duration_levels = new List<ushort>
                { 259 };

        /// <summary>
        /// 3015 level
        /// </summary>
        internal static ushort FT_Duration_level = 3015;

        /// <summary>
        /// 102 lib
        /// </summary>
        internal static ushort FT_details_lib = 102;

        /// <summary>
        /// 62 lib
        /// </summary>
        internal static List<ushort> FT_DV_Libs = new List<ushort>
                { 62 };

        /// <summary>
        /// 69 lib
        /// </summary>
        internal static List<ushort> FT_LF_Libs = new List<ushort>
                { 69 };

        /// <summary>
        /// 26 lib
        /// </summary>
        internal static List<ushort> FT_Details_Libs = new List<ushort>
                { 26 };

        /// <summary>
        /// Maps each level code from the FT_*_levels lists to its lib/level pair, and every lib
        /// here is FT_details_lib. For example, 245 gives lib 102 and level 3012, and 237 gives 102
        /// and 3010. Static field initializers run in text order, so FT_details_lib and the
        /// FT_*_level fields must stay declared above this table, or it would read them as 0. A key
        /// added twice makes the type initializer throw. A code added to one of the lists needs its
        /// entry here as well.
        /// </summary>
        internal static Dictionary<ushort, liblevel> CheckLLv1FT = new Dictionary<ushort, liblevel>
            {
                { 237,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 239,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 240,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 241,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 246,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 247,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 248,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 249,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 280,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 281,  new liblevel{lib=FT_details_lib, level=FT_DV_level } },
                { 245,  new liblevel{lib=FT_details_lib, level=FT_LF_level } },
                { 256,  new liblevel{lib=FT_details_lib, level=FT_SP_level } },
                { 260,  new liblevel{lib=FT_details_lib, level=FT_Dose_level } },
                { 257,  new liblevel{lib=FT_details_lib, level=FT_Order_level } },
                { 259,  new liblevel{lib=FT_details_lib, level=FT_Duration_level } }
            };

        /// <summary>
        /// Each FT_*_level maps to FT_details_lib, so 3012 gives 102. The levels must stay
        /// distinct, because a repeated key throws when the class is first touched. FT_level (3002)
        /// is not among them. Like the table above, this must stay below the fields it reads.
        /// </summary>
        internal static Dictionary<ushort, ushort> CheckLLv2FT = new Dictionary<ushort, ushort>
        {
            { FT_DV_level, FT_details_lib },
            { FT_LF_level, FT_details_lib },
            { FT_SP_level, FT_details_lib },
            { FT_Dose_level, FT_details_lib },
            { FT_Order_level, FT_details_lib },
            { FT_Duration_level, FT_details_lib }
        };

        /// <summary>
        /// Same level-to-lib shape as CheckLLv2FT, here for protocols: 3004 gives lib 104 and 3005
        /// gives 106. These codes are not tied to any field above, so a change on the server has to
        /// be copied here by hand.
        /// </summary>
        internal static Dictionary<ushort, ushort> CheckLLv2Proto = new Dictionary<ushort, ushort>
        {
            {3004, 104 },
            {3005, 106 }
        };
    }

    /// <summary>
    /// A library and a level of the knowledge base.
    /// </summary>
    public struct liblevel {
        public ushort lib;
        public ushort level;
    }
}
