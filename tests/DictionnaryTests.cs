/*
 * Tests for how Md_Dictionnary turns JSON into text values and nested dictionaries, and for the
 * letter shifting done by CaesarCipher.Decrypt.
 */
using IxleZa;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class DictionnaryTests
    {
        [Fact]
        public void ApiAnswer_NestedObjectIsDictionary_OtherValuesAreText()
        {
            // refresh is a JSON number and examen a boolean, so they are stored as their compact
            // JSON text "15" and "true", while the nested object becomes an Md_Dictionnary.
            var answer = new Md_Read_HTTPS_Dictionnary("{\"msg_type\":\"Ok\",\"refresh\":15,\"examen\":true,\"C_Poutr_Langue\":{\"fr\":\"Poutre\"}}");

            Assert.True(answer.TryGetValueAsString("refresh", out string refresh));
            Assert.Equal("15", refresh);
            Assert.True(answer.TryGetValueAsString("examen", out string examen));
            Assert.Equal("true", examen);
            // Each key answers to one accessor only: TryGetValueAsString refuses a nested
            // dictionary and TryGetValueAsDictionary refuses a text value.
            Assert.False(answer.TryGetValueAsString("C_Poutr_Langue", out _));
            Assert.True(answer.TryGetValueAsDictionary("C_Poutr_Langue", out Md_Dictionnary langue));
            Assert.True(langue.TryGetValueAsString("fr", out string fr));
            Assert.Equal("Poutre", fr);
            Assert.False(answer.TryGetValueAsDictionary("msg_type", out _));
            Assert.False(answer.TryGetValueAsString("absent", out _));
        }

        [Fact]
        public void MalformedJson_Throws()
        {
            // The JSON stops after the colon, so Newtonsoft throws a JsonException subtype while
            // reading.
            Assert.ThrowsAny<JsonException>(() => new Md_Message_Dictionnary("{\"Action\":"));
        }

        [Fact]
        public void CaesarDecrypt_WrapsWithinCase_KeepsOtherCharacters()
        {
            // With shift 5, A wraps back to V, b and c wrap to w and x, Z goes to U and f to a,
            // while _ and - are kept.
            Assert.Equal("Vwx_U-a", CaesarCipher.Decrypt("Abc_Z-f", 5));
        }
    }
}
