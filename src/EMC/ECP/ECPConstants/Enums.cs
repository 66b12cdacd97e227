namespace ValteVik.EMC.ECP.ECPConstants.Enums
{
    /// <summary>
    /// How a concept id is given out: not at all, as an encrypted big id or as an encrypted ulong id.
    /// </summary>
    public enum TypeId
    {
        None,
        BigId,
        UlongId
    }

    /// <summary>
    /// Libraries of the knowledge base (a big id is Lib * _Base + Id) and the unit codes used in
    /// dose conversion. A member's name is the type given to a concept of that library.
    /// </summary>
    public enum Libs : uint
    {
        Disease = 25,
        DrugMethod = 26,
        TN = 52,
        Keem_Dim = 56,
        DV = 62,
        LForm = 69,
        NLAppointmentProc = 80,
        Keem_Dozы = 168,
        Keem_HGKG = 342,
        _Base = 10000000,
        BaseLib = Keem_Dim * _Base
    }

    /// <summary>
    /// Levels of the parser's meaning objects.
    /// </summary>
    public enum LevelDefinit
    {
        None = 0,
        First = 1
    }
}
