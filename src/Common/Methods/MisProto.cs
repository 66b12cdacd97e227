/*
 * Converts a flat record of string fields to and from protobuf bytes with protobuf-net, framing
 * each message with a Base128 length prefix tagged as field 1. Serialize and Deserialize use the
 * same prefix style and field number, which is what lets each read the other's output. Both report
 * failure by returning null rather than throwing.
 */
using System.IO;
using ProtoBuf;
namespace Common.Methods
{
    public static class MisProto
    {
        /// <summary>
        /// Each ProtoMember number is that field's tag in the encoded bytes. Changing or reusing a
        /// number stops bytes written under the old numbers from reading back into the right
        /// properties.
        /// </summary>
        [ProtoContract]
        public class MisProtocol
        {
            [ProtoMember(1)]
            public string key { get; set; }
            [ProtoMember(2)]
            public string authkey { get; set; }
            [ProtoMember(3)]
            public string patient_id { get; set; }
            [ProtoMember(4)]
            public string patient_code { get; set; }
            [ProtoMember(5)]
            public string patient_name { get; set; }
            [ProtoMember(6)]
            public string clinic_id { get; set; }
            [ProtoMember(7)]
            public string clinic_code { get; set; }
            [ProtoMember(8)]
            public string clinic_name { get; set; }
            [ProtoMember(9)]
            public string dep_id { get; set; }
            [ProtoMember(10)]
            public string dep_code { get; set; }
            [ProtoMember(11)]
            public string dep_name { get; set; }
            [ProtoMember(12)]
            public string doctor_id { get; set; }
            [ProtoMember(13)]
            public string doctor_code { get; set; }
            [ProtoMember(14)]
            public string doctor_name { get; set; }
        }
        public static byte[] Serialize(MisProtocol item)
        {
            byte[] result=null;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // The length prefix lets a reader find where the message ends. ToArray returns
                    // only the bytes written, not the stream's spare capacity.
                    Serializer.SerializeWithLengthPrefix(ms, item, PrefixStyle.Base128, 1);
                    result = ms.ToArray();
                }
                return result;
            }
            catch
            {
                return null;
            }
        }
        public static MisProtocol Deserialize(byte[] message)
        {
            MisProtocol result = new MisProtocol();
            using (MemoryStream ms = new MemoryStream(message))
            {
                try
                {
                    // Any read error, such as truncated bytes or a different prefix style, reaches
                    // the catch and yields null instead of the empty instance created above.
                    result = Serializer.DeserializeWithLengthPrefix<MisProtocol>(ms, PrefixStyle.Base128, 1);
                }
                catch
                {
                    result = null;
                }
            }
            return result;
        }
    }
}
