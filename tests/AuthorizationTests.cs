/*
 * Unit tests for Authorization. They cover the badge and key read from a message, the
 * key-then-guid choice made by GetAuthorization, and the case-insensitive software access switch.
 * They also check that the software in use is copied into AuthDictionnary and that Clean restores
 * the defaults.
 */
using IxleZa;
using Xunit;

namespace Tests
{
    public class AuthorizationTests
    {
        [Fact]
        public void DefineAuth_SetsBadge_AuthorizationIsKeyThenGuid()
        {
            var authorization = new Authorization();
            Assert.False(authorization.BadgeDefine());

            // DefineAuth reads Badge and Key through TryGetValueAsString, and both are JSON
            // strings here, so they arrive unchanged.
            authorization.DefineAuth(new Md_Message_Dictionnary("{\"Badge\":\"B12\",\"Key\":\"K-1\"}"));

            Assert.True(authorization.BadgeDefine());
            Assert.Equal("B12", authorization.GetBadge());
            Assert.Equal("K-1", authorization.GetAuthorization());

            authorization.Guid = "G-9";
            // GetAuthorization returns Key whenever it is non-empty, so Key must be cleared before
            // "G-9" from Guid can come back.
            authorization.Key = "";
            Assert.Equal("G-9", authorization.GetAuthorization());
        }

        [Fact]
        public void SoftwareAcces_OnlyForSoftwareWithAccess()
        {
            // Only AccesPoutr is positive; every other counter keeps the 0 that Clean sets in the
            // constructor.
            var authorization = new Authorization { AccesPoutr = 1 };

            // SoftwareAcces lowercases its argument with ToLowerInvariant, so "Poutr" matches the
            // "poutr" case.
            Assert.True(authorization.SoftwareAcces("Poutr"));
            Assert.False(authorization.SoftwareAcces("mob"));
            // An unknown name falls to the default branch and is refused whatever the counters
            // hold.
            Assert.False(authorization.SoftwareAcces("autre"));
        }

        [Fact]
        public void UpdateSoftwareUse_ReachesAuthDictionnary()
        {
            // UpdateSoftwareUse writes into AuthDictionnary only when it is not null, so the test
            // supplies an empty one.
            var authorization = new Authorization { AuthDictionnary = new Md_Response_Dictionnary() };

            authorization.UpdateSoftwareUse("poutr");

            Assert.True(authorization.SoftwareDefine());
            Assert.Equal("poutr", authorization.AuthDictionnary["SoftwareUse"]);
        }

        [Fact]
        public void Clean_BringsBackDefaults()
        {
            var authorization = new Authorization { Refresh = 5, Lifetime = 2, Badge = "B12", Guid = "G-9", AccesMob = 1, AuthDictionnary = new Md_Response_Dictionnary(), Library = new Md_Response_Dictionnary() };
            authorization.UpdateSoftwareUse("mob");

            authorization.Clean();

            Assert.Equal(30, authorization.Refresh);
            Assert.Equal(36, authorization.Lifetime);
            Assert.False(authorization.BadgeDefine());
            // After Clean both Key and Guid are "", so GetAuthorization returns "" whichever
            // branch it takes.
            Assert.Equal("", authorization.GetAuthorization());
            Assert.False(authorization.SoftwareAcces("mob"));
            Assert.False(authorization.SoftwareDefine());
            Assert.Null(authorization.AuthDictionnary);
            Assert.Null(authorization.Library);
        }
    }
}
