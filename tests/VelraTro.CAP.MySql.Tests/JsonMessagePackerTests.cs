/*
 * Unit tests for JsonMessagePacker, which need no database: which JSON fields it reads, the
 * defaults it falls back to, and the body hash it computes.
 */
using System;
using Xunit;

namespace VelraTro.CAP.MySql.Tests
{
    public class JsonMessagePackerTests
    {
        private readonly JsonMessagePacker _packer = new JsonMessagePacker();

        [Fact]
        public void Unpack_reads_the_top_level_fields()
        {
            // The nested Body.BatchNo "inner" is ignored because only top-level properties are
            // read; Delay 2500 is taken as milliseconds.
            var idempotence = _packer.Unpack("{\"BatchNo\":\"b-1\",\"UserId\":\"u-1\",\"Delay\":2500,\"Body\":{\"BatchNo\":\"inner\"}}");

            Assert.Equal("b-1", idempotence.BatchNo);
            Assert.Equal("u-1", idempotence.UserId);
            Assert.Equal(TimeSpan.FromMilliseconds(2500), idempotence.Delay);
        }

        [Fact]
        public void Unpack_defaults_missing_fields_and_hashes_the_content()
        {
            // A top-level array falls back to the defaults even though its element has a BatchNo,
            // because the packer reads fields only when the root is an object.
            foreach (var content in new[] { "{}", "[{\"BatchNo\":\"b-1\"}]" })
            {
                var idempotence = _packer.Unpack(content);

                Assert.Equal("00000000-0000-0000-0000-000000000000", idempotence.BatchNo);
                Assert.Null(idempotence.UserId);
                Assert.Equal(TimeSpan.Zero, idempotence.Delay);
            }

            // BodyMD5 is a fixed lower-case hex string for fixed content.
            Assert.Equal("99914b932bd37a50b983c5e7c90ae93b", _packer.Unpack("{}").BodyMD5);
        }
    }
}
