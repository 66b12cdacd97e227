/*
 * Holds fixed uint identifiers as public compile-time constants, most named Caution and most with
 * a dotted identifier in the comment above. Nothing here computes or keeps state. Because they are
 * const, the values are copied into calling assemblies at build time, so a changed value reaches
 * another assembly only once that assembly is rebuilt.
 */
namespace ValteVik.EMC.ECP.ECPConstants
{
    public static class HardCodeConsts
    {
        // 1.2.643.2.69.1.1.1.2050
        public const uint LiquidId = 690001089u;

        // 1.2.643.2.69.1.1.1.2066
        public const uint CautionAllergyId = 710000666u;

        // 1.2.643.2.69.1.1.1.1063
        public const uint CautionPregnantId = 710000079u;

        // 1.2.643.2.69.1.1.1.2383
        public const uint CautionLactationId = 710000759u;

        // 1.2.643.2.69.1.1.1.2111
        public const uint CautionDiseaseId = 710000447u;

        // 1.2.643.2.69.1.1.1.2112
        public const uint CautionAgeId = 710000448u;

        // 1.2.643.2.69.1.1.1.100008
        public const uint CautionDriveId = 710000080u;

        // 1.2.643.2.69.1.1.1.100006
        public const uint CautionOneDVId = 710000082u;

        // 1.2.643.2.69.1.1.1.1015
        public const uint CautionOneFGId = 710000218u;

        // 1.2.643.2.69.1.1.1.64
        public const uint CautionOneATXId = 710000218u;

        // 1.2.643.2.69.1.1.1.100004
        public const uint CautionOneFDId = 710000084u;

        // 1.2.643.2.69.1.1.1.1864
        public const uint CautionClinRecId = 710000905u;

        /// <summary>
        /// Unlike the constants above, this one has no dotted identifier comment.
        /// </summary>
        public const uint CautionMutationId = 710000906u;

        /// <summary>
        ///     нормя - Абсолютные Противо-показания (c последующей фиксацией назначения)
        /// </summary>
        public const uint ABC = 188u;
    }
}
