/*
 * Checks that MisProto.Serialize and MisProto.Deserialize carry a protocol context through a byte
 * message and back, with unset fields left null, and that a malformed byte array gives null
 * instead of throwing.
 */
using Common.Methods;
using Xunit;

namespace ValteVik.Tests
{
    public class MisProtoTests
    {
        [Fact]
        public void ContextRoundTripsThroughTheLengthPrefixedMessage()
        {
            var item = new MisProto.MisProtocol { key = "k1", patient_id = "119", clinic_name = "Clinic", doctor_code = "D-7" };
            byte[] bytes = MisProto.Serialize(item);
            var back = MisProto.Deserialize(bytes);
            Assert.Equal("k1", back.key);
            Assert.Equal("119", back.patient_id);
            Assert.Equal("Clinic", back.clinic_name);
            Assert.Equal("D-7", back.doctor_code);
            // A field that was never set comes back as null, not as an empty string.
            Assert.Null(back.dep_id);
        }

        [Fact]
        public void MalformedMessageGivesNull()
        {
            // Bytes that do not form a complete message give null instead of an exception.
            Assert.Null(MisProto.Deserialize(new byte[] { 0x0A, 0xFF, 0xFF, 0xFF }));
        }
    }
}
