/*
 * Reply model for a check whose result starts false under a success alert.
 */
using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.Genes
{
    public class ModelCheckGenPassport
    {
        public Alert Alert { get; set; } = new Alert() { Code = "200", Level = "success" };
        public bool Result { get; set; } = false;
    }
}
