using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Tokens;
using PromptService.ServiceModel;
using Wellato.PromptLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PromptService and GuestProfileService in their site domains, for tokens made here. The latter's domain is made
    /// after the former's (made before, Mono aborts at its first call: MockHttpRequest "doesn't implement IRequest")
    /// and unloaded at the end (left loaded, it aborted later tests' runs now and then).
    /// </summary>
    public class OktaTokenSites : PromptSite, IDisposable
    {
        public readonly GpsDriver Gps;
        public OktaTokenSites() { Gps = SiteDomain.Create<GpsDriver>("GuestProfileService"); }

        public new void Dispose()
        {
            base.Dispose();
            try { AppDomain.Unload(Gps.Domain); }
            catch (Exception) { }
        }

        public class GpsDriver : GuestProfileServiceDriver
        {
            public AppDomain Domain => AppDomain.CurrentDomain;
        }
    }

    /// <summary>
    /// Both services' Authenticate on tokens like the Okta replacement's (same kid, issuer and claims, those of one it
    /// gave agent1) that are signed with its key (.run/okta/signing.pem) and valid, signed with its key and expired,
    /// or signed with another key.
    /// </summary>
    public class OktaTokenTests : IClassFixture<OktaTokenSites>
    {
        readonly OktaTokenSites site;
        public OktaTokenTests(OktaTokenSites site) { this.site = site; }

        [Theory]
        [InlineData("okta", 3600, true)]
        [InlineData("okta", -3600, false)] // expired an hour ago, past the services' 2-minute clock skew
        [InlineData("foreign", 3600, false)]
        public void OnlyAnUnexpiredTokenSignedWithOktasKeyPasses(string signer, int expiresIn, bool passes)
        {
            var bearer = Token(signer == "okta" ? OktaKey() : new RSACryptoServiceProvider(2048), expiresIn);
            Assert.Equal(passes, site.Call<List<RuleTemplate>>(site.Admin, new GetTemplates(), bearer) != null);
            Assert.Equal(passes ? "[]" : "!HttpError: 403", site.Gps.Call(bearer, "GetIconForGuest", "SourceGuestId=DAL9-none"));
        }

        /// <summary>The claims of a token the replacement gives agent1, with another expiry, signed by <paramref name="key"/> under its kid.</summary>
        static string Token(RSA key, int expiresIn)
        {
            var issued = new JwtSecurityTokenHandler().ReadJwtToken(OktaToken.For(OktaToken.Agent));
            issued.Payload["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn;
            var signed = new JwtHeader { ["alg"] = "RS256", ["kid"] = issued.Header.Kid }.Base64UrlEncode() + "." + issued.Payload.Base64UrlEncode();
            return "Bearer " + signed + "." + Base64UrlEncoder.Encode(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>The replacement's PKCS#8 key: the DER's integers, stepping into SEQUENCEs and OCTET STRINGs, are the two
        /// versions and then n, e, d, p, q, dp, dq, qi.</summary>
        static RSA OktaKey()
        {
            var der = Convert.FromBase64String(Regex.Replace(File.ReadAllText(Path.Combine(SiteDomain.RepoRoot, ".run/okta/signing.pem")), "-----[^-]+-----|\\s", ""));
            var ints = new List<byte[]>();
            for (int i = 0; i < der.Length;)
            {
                int tag = der[i++], length = der[i++];
                if (length > 0x80) { int n = length - 0x80; length = 0; while (n-- > 0) length = length * 256 + der[i++]; }
                if (tag == 0x30 || tag == 0x04) continue;
                if (tag == 0x02) ints.Add(der.Skip(i).Take(length).SkipWhile(b => b == 0).ToArray());
                i += length;
            }
            int size = ints[2].Length;
            byte[] Fit(byte[] b, int bytes) => new byte[bytes - b.Length].Concat(b).ToArray();
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = ints[2], Exponent = ints[3], D = Fit(ints[4], size), P = Fit(ints[5], size / 2), Q = Fit(ints[6], size / 2),
                DP = Fit(ints[7], size / 2), DQ = Fit(ints[8], size / 2), InverseQ = Fit(ints[9], size / 2)
            });
            return rsa;
        }
    }
}
