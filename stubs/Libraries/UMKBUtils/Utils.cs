// Stand-in for the maker's UMKBUtils: the alert conversion and the id encryptor of its older API.
namespace UMKBUtils
{
    public static class Converter
    {
        public static UMKBRequests.Alert ToUMKBAlert(UMKBRequests.Models.API.Semantic.Alert alert) => (UMKBRequests.Alert)alert;
    }

    public class BigIdCryptography : UMKBCryptography.Encryptor
    {
        public BigIdCryptography(string pass) : base(pass)
        {
        }

        public string EncryptUInt64(ulong id) => EncryptLongId(id);
        public ulong DecryptUInt64(string text) => DecryptLongId(text);
    }
}
