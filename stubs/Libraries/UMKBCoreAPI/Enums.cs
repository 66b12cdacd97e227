// Stand-in for the maker's UMKBCoreAPI enums: the members ValteVik names.
namespace UMKBCoreAPI.Models.Enums
{
    public enum ResponseTypeID
    {
        LongIdOnly = 1,
        LongId = 2,
        ShortName = 3,
        LightDataItemValuesList = 4
    }

    public enum PlexBigIdTypes { Name = 1 }

    public enum LinguisticType : byte { Default = 0 }

    public enum LinguisticsGreedy : byte { Max = 2 }

    public enum Inclusion : byte { None = 0 }

    public enum InclusionsLevels : byte { Deepest = 3 }
}

namespace UMKBCoreAPI.Models.Enums.Index
{
    public enum NextArm { Right = 1 }
}
