/*
 * Checks WebAuthnHelper's registration and sign-in against inputs that the static helpers build
 * byte by byte. The single test reuses one challenge and credential id throughout. An EC2 key
 * registers, and then a wrong challenge and a missing flag each fail. Finally an RSA key registers
 * and signs an assertion.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PeterO.Cbor;
using WCFLib.KSWebAPI.MobileApp;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>
    /// WebAuthnHelper's registration: the options, then an attestation object in the "none" format
    /// that the test builds as an authenticator would. VerifyAuthentication is tried with an RS256
    /// key only: an ES256 signature is checked through ECDsa, which Mono does not implement.
    /// </summary>
    public class WebAuthnTests
    {
        const string RpId = "hr.example";
        const string Origin = "https://hr.example";

        /// <summary>
        /// Padding is trimmed, so 32 bytes give 43 characters rather than 44.
        /// </summary>
        static string Base64Url(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        static byte[] Sha256(byte[] data)
        {
            using (var sha256 = SHA256.Create())
                return sha256.ComputeHash(data);
        }

        /// <summary>
        /// The challenge is spliced into the JSON unescaped, which works for Base64Url text because
        /// it contains no quotes or backslashes.
        /// </summary>
        static string ClientData(string challenge) =>
            Base64Url(Encoding.UTF8.GetBytes("{\"type\":\"webauthn.create\",\"challenge\":\"" + challenge + "\",\"origin\":\"" + Origin + "\"}"));

        /// <summary>authData: RP ID hash, flags, counter, AAGUID, credential id length and id, COSE key.</summary>
        static string Attestation(byte flags, byte[] credentialId, byte[] coseKey)
        {
            // With "cred-1" the array holds a 32-byte RP ID hash, the flags, counter 1 as four
            // big-endian bytes and a zero 16-byte AAGUID. Then come the length bytes 0x00 0x06,
            // the six id bytes and the COSE key, which must come last because its length is not
            // stored.
            byte[] authData = Sha256(Encoding.UTF8.GetBytes(RpId)).Concat(new byte[] { flags, 0, 0, 0, 1 }).Concat(new byte[16])
                .Concat(new[] { (byte)(credentialId.Length >> 8), (byte)credentialId.Length }).Concat(credentialId).Concat(coseKey).ToArray();
            return Base64Url(CBORObject.NewMap().Add("fmt", "none").Add("attStmt", CBORObject.NewMap()).Add("authData", authData).EncodeToBytes());
        }

        [Fact]
        public void RegistrationOptionsThenVerifiedAttestationGiveCredentialAndKey()
        {
            var helper = new WebAuthnHelper(RpId, "HR", Origin);
            WebAuthnRegistrationOptions options = helper.GenerateRegistrationOptions("jnovak", "Jan Novák", 1001m);
            // 43 is the unpadded Base64Url length of 32 bytes.
            Assert.Equal(43, options.Challenge.Length);
            Assert.Equal("MTAwMQ", options.User.Id);
            Assert.Equal(RpId, options.Rp.Id);

            byte[] credentialId = Encoding.UTF8.GetBytes("cred-1");
            // The COSE EC2 key has kty 2, alg -7 (ES256) and crv 1 (P-256), with x as the bytes 1
            // to 32 and y as the bytes 33 to 64.
            byte[] coseKey = CBORObject.NewMap().Add(1, 2).Add(3, -7).Add(-1, 1)
                .Add(-2, Enumerable.Range(1, 32).Select(i => (byte)i).ToArray())
                .Add(-3, Enumerable.Range(33, 32).Select(i => (byte)i).ToArray()).EncodeToBytes();
            // 0x41 is user presence (0x01) plus attested credential data (0x40).
            string attestation = Attestation(0x41, credentialId, coseKey);

            WebAuthnVerificationResult result = helper.VerifyRegistration(ClientData(options.Challenge), attestation, options.Challenge);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(credentialId, result.CredentialId);
            Assert.Equal(coseKey, result.PublicKey);
            // 77 = a 1-byte map header + three small pairs of 2 bytes + two coordinates of 35
            // bytes (one key byte, two length bytes and 32 data bytes).
            Assert.Equal(77, result.PublicKey.Length);
            // y was added last, so it is the final 32 bytes of the encoding.
            Assert.Equal(coseKey.Skip(coseKey.Length - 32), helper.ParseCOSEPublicKey(result.PublicKey).Q.Y);

            string other = helper.GenerateRegistrationOptions("jnovak", "Jan Novák", 1001m).Challenge;
            Assert.Equal("Challenge mismatch", helper.VerifyRegistration(ClientData(options.Challenge), attestation, other).ErrorMessage);
            // Flags 0x01 lack the 0x40 bit, so the same credential bytes are not accepted.
            Assert.Equal("No attested credential data",
                helper.VerifyRegistration(ClientData(options.Challenge), Attestation(0x01, credentialId, coseKey), options.Challenge).ErrorMessage);

            // The offered RS256: an RSA key registers, and its signature over authData and the client data hash signs in.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                RSAParameters key = rsa.ExportParameters(false);
                // The COSE RSA key has kty 3 and alg -257 (RS256), followed by the modulus and
                // exponent.
                byte[] rsaKey = CBORObject.NewMap().Add(1, 3).Add(3, -257).Add(-1, key.Modulus).Add(-2, key.Exponent).EncodeToBytes();
                WebAuthnVerificationResult registered = helper.VerifyRegistration(ClientData(options.Challenge), Attestation(0x41, credentialId, rsaKey), options.Challenge);
                Assert.True(registered.Success, registered.ErrorMessage);

                string challenge = helper.GenerateAuthenticationOptions().Challenge;
                byte[] clientData = Encoding.UTF8.GetBytes("{\"type\":\"webauthn.get\",\"challenge\":\"" + challenge + "\",\"origin\":\"" + Origin + "\"}");
                // An assertion's authData stops after the counter, here 2, with only user presence
                // set.
                byte[] authData = Sha256(Encoding.UTF8.GetBytes(RpId)).Concat(new byte[] { 0x01, 0, 0, 0, 2 }).ToArray();
                Func<byte[], WebAuthnVerificationResult> signIn = signed => helper.VerifyAuthentication(Base64Url(clientData), Base64Url(authData),
                    Base64Url(rsa.SignData(signed, "SHA256")), registered.PublicKey, challenge);
                // The signed bytes are authData followed by the SHA-256 of the client data JSON.
                WebAuthnVerificationResult signedIn = signIn(authData.Concat(Sha256(clientData)).ToArray());
                Assert.True(signedIn.Success, signedIn.ErrorMessage);
                // Leaving out the client data hash makes the same key's signature fail.
                Assert.Equal("Signature verification failed", signIn(authData).ErrorMessage);
            }
        }
    }
}
