/*
 * Tests the Json parser and writer: key order and escapes survive a round trip, malformed text
 * raises JsonError, and number flags decide how values are written.
 */
using ElveVel.Executor.Core;
using Xunit;

namespace ElveVel.Executor.Tests
{
    public class JsonTests
    {
        [Fact]
        public void RoundTripKeepsKeyOrderEscapesAndNumberForms()
        {
            string text = "{\"z\":1,\"a\":[true,null,\"q\\\"\\n\\u00e9\"],\"f\":0.30000000000000004,\"e\":-2.5e3}";
            var root = (JsonValue.Object)Json.Parse(text);
            // Keys come back in text order, not sorted.
            Assert.Equal(new[] { "z", "a", "f", "e" }, root.Keys);
            Assert.True(((JsonValue.Number)root["z"]).IsInteger);
            Assert.Equal("q\"\n\u00e9", ((JsonValue.Array)root["a"]).Items[2].AsString());
            string compact = root.WriteCompact();
            // Compact output keeps é as a raw character, rewrites -2.5e3 as -2500 and keeps
            // 0.30000000000000004 digit for digit.
            Assert.Equal("{\"z\":1,\"a\":[true,null,\"q\\\"\\n\u00e9\"],\"f\":0.30000000000000004,\"e\":-2500}", compact);
            Assert.Equal(compact, Json.Parse(Json.Write(root)).WriteCompact());
            // Json.Write indents members by two spaces.
            Assert.Contains("\n  \"z\": 1,", Json.Write(root));
        }

        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("01")]
        [InlineData("\"open")]
        [InlineData("{} x")]
        [InlineData("tru")]
        [InlineData("1e999")]
        public void MalformedTextIsRefused(string text)
        {
            Assert.Throws<JsonError>(() => Json.Parse(text));
        }

        [Fact]
        public void NumbersHonourTheirFlags()
        {
            Assert.Equal("3", new JsonValue.Number(3.0, integer: true).WriteCompact());
            Assert.Equal("0.1", Json.WriteNumber(0.1, false));
            // NaN has no JSON form and is written as null.
            Assert.Equal("null", Json.WriteNumber(double.NaN, true));
            // R6 rounds to six decimals: 0.1234567 becomes 0.123457.
            Assert.Equal(0.123457, Json.R6(0.1234567));
            var stamp = new JsonValue.Number(1.0 / 3.0, false, true);
            // With the third flag set, 1/3 is written so that it parses back to the identical
            // double.
            Assert.Equal(1.0 / 3.0, Json.Parse(stamp.WriteCompact()).AsNumber());
        }
    }
}
