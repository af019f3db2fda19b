/*
 * Issues WebAuthn registration and login options, each with a random 32-byte challenge, and
 * verifies the replies. Registration checks clientData type, challenge and origin, the RP ID hash
 * and flags in authData, then cuts out the credential ID and COSE public key. Login repeats the
 * clientData, hash and presence checks and verifies the signature over authData plus SHA-256 of
 * clientData with that stored key. Callers must keep the issued challenge string to pass back as
 * expectedChallenge and store the registration's PublicKey. The constructor's RP ID and origin are
 * the only shared state; both Verify methods turn every failure into a Fail result.
 */
using AlriDor.AS.WCF;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace WCFLib.KSWebAPI.MobileApp
{
    /// <summary>
    /// WebAuthn Helper pro generování a verifikaci biometrických přihlášek
    /// </summary>
    public class WebAuthnHelper
    {
        /// <summary>
        /// Sent to clients in both option objects, and its UTF-8 SHA-256 must equal the first 32
        /// bytes of authData in both Verify methods, so it must match the authenticator's RP ID
        /// byte for byte.
        /// </summary>
        private readonly string _rpId;      // Relying Party ID
        private readonly string _rpName;    // Relying Party Name
        /// <summary>
        /// Compared with clientData.Origin by exact ordinal string equality, so scheme, host and
        /// port must all match with no normalization.
        /// </summary>
        private readonly string _origin;    // Origin

        public WebAuthnHelper(string rpId, string rpName, string origin)
        {
            _rpId = rpId;
            _rpName = rpName;
            _origin = origin;
        }

        /// <summary>
        /// Vygeneruje challenge a options pro zahájení registrace biometrického přihlášení
        /// </summary>
        public WebAuthnRegistrationOptions GenerateRegistrationOptions(string userName, string displayName, decimal osCislo, List<WebAuthnCredentialDescriptor> existingCredentials = null)
        {
            // Generuj náhodný challenge (32 bajtů)
            byte[] challengeBytes = new byte[32];
            // A cryptographic RNG makes each challenge unpredictable, so a response signed for an
            // earlier challenge cannot be reused.
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(challengeBytes);
            }

            // The challenge goes out as base64url without padding: 32 bytes give 44 base64
            // characters ending in one '=', so 43 characters. The user ID is the UTF-8 text of
            // osCislo, so 1234 becomes "MTIzNA"; decimal keeps its scale, so 1234.0 would give
            // different bytes. A null existingCredentials becomes an empty list.
            return new WebAuthnRegistrationOptions
            {
                Challenge = Base64UrlEncode(challengeBytes),
                Rp = new RelyingParty
                {
                    Id = _rpId,
                    Name = _rpName
                },
                User = new UserInfo
                {
                    Id = Base64UrlEncode(Encoding.UTF8.GetBytes(osCislo.ToString())), // User ID jako osobní číslo
                    Name = userName,
                    DisplayName = displayName
                },
                PubKeyCredParams = new[]
                {
                    new PubKeyCredParam { Type = "public-key", Alg = -7 },   // ES256 (ECDSA with P-256)
                    new PubKeyCredParam { Type = "public-key", Alg = -257 }  // RS256 (RSA) - fallback pro starší telefony
                },
                Timeout = 60000, // 60 sekund
                AuthenticatorSelection = new AuthenticatorSelection
                {
                    AuthenticatorAttachment = "platform", // Pouze platform authenticators (Touch ID, Face ID, Windows Hello)
                    RequireResidentKey = false,
                    UserVerification = "preferred" // Preferuj biometrickou verifikaci, ale není povinná
                },
                Attestation = "none", // Nevyžadujeme attestation pro jednodušší implementaci
                ExcludeCredentials = existingCredentials ?? new List<WebAuthnCredentialDescriptor>()
            };
        }

        /// <summary>
        /// Vygeneruje challenge a options pro přihlášení
        /// </summary>
        public WebAuthnAuthenticationOptions GenerateAuthenticationOptions(List<WebAuthnCredentialDescriptor> allowedCredentials = null)
        {
            // Same random 32-byte challenge as for registration; the caller must keep the returned
            // string to compare in VerifyAuthentication.
            byte[] challengeBytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(challengeBytes);
            }

            // A null allowedCredentials is replaced by an empty list, so the options always carry
            // a list rather than null.
            return new WebAuthnAuthenticationOptions
            {
                Challenge = Base64UrlEncode(challengeBytes),
                Timeout = 60000,
                RpId = _rpId,
                AllowCredentials = allowedCredentials ?? new List<WebAuthnCredentialDescriptor>(),
                UserVerification = "preferred"
            };
        }

        /// <summary>
        /// Ověří WebAuthn registraci a extrahuje public key
        /// </summary>
        public WebAuthnVerificationResult VerifyRegistration(string clientDataJSON, string attestationObject, string expectedChallenge)
        {
            // Bad base64url, malformed JSON, a null clientData or too-short authData all throw
            // inside this block and end as a Fail carrying the exception message.
            try
            {
                // Decode Base64URL data
                byte[] clientDataBytes = Base64UrlDecode(clientDataJSON);
                byte[] attestationBytes = Base64UrlDecode(attestationObject);

                // Parse clientDataJSON
                var clientData = JsonConvert.DeserializeObject<ClientData>(
                    Encoding.UTF8.GetString(clientDataBytes));

                // Verify challenge
                if (clientData.Type != "webauthn.create")
                    return WebAuthnVerificationResult.Fail("Invalid ceremony type");

                // Exact string comparison, so expectedChallenge must be the unpadded base64url
                // text that GenerateRegistrationOptions issued, not the raw bytes or a padded
                // form.
                if (clientData.Challenge != expectedChallenge)
                    return WebAuthnVerificationResult.Fail("Challenge mismatch");

                if (clientData.Origin != _origin)
                    return WebAuthnVerificationResult.Fail("Origin mismatch");

                // Parse attestationObject (CBOR format)
                var attestation = ParseCBORAttestationObject(attestationBytes);

                // Verifikace authData
                var authData = attestation.AuthData;

                // Authdata musí mít minimálně 37 bajtů (rpIdHash + flags + counter)
                // Pro registraci by mělo být víc (+ credential data), ale pro základní verifikaci stačí 37
                if (authData == null || authData.Length < 37)
                    return WebAuthnVerificationResult.Fail($"Invalid authData length: {authData?.Length ?? 0} bytes (minimum 37 required)");

                // Verify RP ID hash (prvních 32 bajtů authData)
                byte[] rpIdHash = new byte[32];
                // authData layout: bytes 0–31 hold SHA-256 of the RP ID, byte 32 the flags, bytes
                // 33–36 the signature counter, and attested credential data starts at byte 37,
                // which is why extraction begins there.
                Array.Copy(authData, 0, rpIdHash, 0, 32);

                byte[] expectedRpIdHash = SHA256Hash(Encoding.UTF8.GetBytes(_rpId));
                if (!ByteArraysEqual(rpIdHash, expectedRpIdHash))
                    return WebAuthnVerificationResult.Fail("RP ID hash mismatch");

                // Verify flags (byte 32)
                byte flags = authData[32];
                // Example: flags 0x45 set UP (0x01), UV (0x04) and AT (0x40) and pass; 0x05 fails
                // with "No attested credential data". The UV bit is not tested here.
                bool userPresent = (flags & 0x01) != 0; // Bit 0: User Present
                bool attestedCredentialData = (flags & 0x40) != 0; // Bit 6: Attested credential data

                if (!userPresent)
                    return WebAuthnVerificationResult.Fail("User not present");

                if (!attestedCredentialData)
                    return WebAuthnVerificationResult.Fail("No attested credential data");

                // Extrahuj credential ID a public key z authData
                var credData = ExtractCredentialData(authData, 37);

                // CredentialId is raw bytes and PublicKey the COSE key bytes; PublicKey is exactly
                // what VerifyAuthentication later expects as storedPublicKey.
                return new WebAuthnVerificationResult
                {
                    Success = true,
                    CredentialId = credData.CredentialId,
                    PublicKey = credData.PublicKey
                };
            }
            catch (Exception ex)
            {
                return WebAuthnVerificationResult.Fail("Verification failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ověří WebAuthn přihlášení
        /// </summary>
        public WebAuthnVerificationResult VerifyAuthentication(
            string clientDataJSON,
            string authenticatorData,
            string signature,
            byte[] storedPublicKey,
            string expectedChallenge)
        {
            // As in registration, exceptions, including authenticatorData shorter than 33 bytes or
            // an undecodable stored key, become a Fail result.
            try
            {
                // Decode Base64URL
                byte[] clientDataBytes = Base64UrlDecode(clientDataJSON);
                byte[] authDataBytes = Base64UrlDecode(authenticatorData);
                // The signature stays as raw bytes; the encoding it must have depends on which
                // verifier is chosen below.
                byte[] signatureBytes = Base64UrlDecode(signature);

                // Parse clientDataJSON
                var clientData = JsonConvert.DeserializeObject<ClientData>(
                    Encoding.UTF8.GetString(clientDataBytes));

                // Verify challenge
                if (clientData.Type != "webauthn.get")
                    return WebAuthnVerificationResult.Fail("Invalid ceremony type");

                // Must equal the unpadded base64url string that GenerateAuthenticationOptions
                // returned.
                if (clientData.Challenge != expectedChallenge)
                    return WebAuthnVerificationResult.Fail("Challenge mismatch");

                if (clientData.Origin != _origin)
                    return WebAuthnVerificationResult.Fail("Origin mismatch");

                // Verify RP ID hash
                byte[] rpIdHash = new byte[32];
                // No attested credential data is expected at login, so only the 32-byte hash and
                // the flags byte are read; authData must still be at least 33 bytes or these reads
                // throw.
                Array.Copy(authDataBytes, 0, rpIdHash, 0, 32);

                byte[] expectedRpIdHash = SHA256Hash(Encoding.UTF8.GetBytes(_rpId));
                if (!ByteArraysEqual(rpIdHash, expectedRpIdHash))
                    return WebAuthnVerificationResult.Fail("RP ID hash mismatch");

                // Verify flags
                byte flags = authDataBytes[32];
                // Only UP is required; the counter in bytes 33–36 is not read.
                bool userPresent = (flags & 0x01) != 0;

                if (!userPresent)
                    return WebAuthnVerificationResult.Fail("User not present");

                // Verify signature
                // Signed data = authenticatorData || hash(clientDataJSON)
                byte[] clientDataHash = SHA256Hash(clientDataBytes);
                // Order matters: authData bytes first, then the 32-byte hash of the decoded
                // clientData bytes exactly as received; a 37-byte authData gives 69 signed bytes.
                byte[] signedData = CombineArrays(authDataBytes, clientDataHash);

                // storedPublicKey is the COSE key bytes that VerifyRegistration returned as
                // PublicKey; its alg (label 3) tells an RS256 key from an ES256 one.
                var coseKey = PeterO.Cbor.CBORObject.DecodeFromBytes(storedPublicKey);
                // RS256 is chosen only when label 3 exists and equals -257; a key with -7 or
                // without label 3 goes to ES256. A non-integer alg value throws and ends as a
                // Fail.
                bool rs256 = coseKey.ContainsKey((object)3) && coseKey[3].AsNumber().ToInt32Checked() == -257;
                // The RS256 verifier gets the decoded CBOR map, the ES256 one the raw bytes, which
                // it decodes again itself.
                if (!(rs256 ? VerifySignatureRS256_BouncyCastle(coseKey, signedData, signatureBytes) : VerifySignatureES256(storedPublicKey, signedData, signatureBytes)))
                    return WebAuthnVerificationResult.Fail("Signature verification failed");

                // A successful login result carries no CredentialId or PublicKey.
                return new WebAuthnVerificationResult { Success = true };
            }
            catch (Exception ex)
            {
                return WebAuthnVerificationResult.Fail("Verification failed: " + ex.Message);
            }
        }

        #region Helper Methods

        /// <summary>
        /// A new SHA256 instance per call, disposed right after hashing.
        /// </summary>
        private byte[] SHA256Hash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// A length mismatch returns false; otherwise it stops at the first differing byte. Null
        /// arrays throw.
        /// </summary>
        private bool ByteArraysEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Copies first, then second, into one new array; e.g. 37 and 32 bytes give 69, with second
        /// starting at index 37.
        /// </summary>
        private byte[] CombineArrays(byte[] first, byte[] second)
        {
            byte[] combined = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, combined, 0, first.Length);
            Buffer.BlockCopy(second, 0, combined, first.Length, second.Length);
            return combined;
        }

        /// <summary>
        /// Maps '+' to '-' and '/' to '_' and drops trailing '=' padding, so the bytes of "1234"
        /// give "MTIzNA" instead of "MTIzNA==".
        /// </summary>
        private string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }

        private byte[] Base64UrlDecode(string base64Url)
        {
            string base64 = base64Url.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length mod 4: "MTIzNA" has length 6, remainder 2, so "=="
            // is added. Remainder 0 needs none; remainder 1 is never valid base64, gets no padding
            // and makes FromBase64String throw FormatException. Null input throws at Replace.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// A CBOR decode error, missing authData or authData that is not a byte string all yield an
        /// empty AuthData, which VerifyRegistration rejects through its 37-byte minimum; exceptions
        /// are caught here, so their message is not passed on.
        /// </summary>
        private AttestationObject ParseCBORAttestationObject(byte[] cbor)
        {
            // Parse CBOR attestation object using PeterO.Cbor
            var attestation = new AttestationObject();

            try
            {
                // Parsování pomocí PeterO.Cbor
                var cborObject = PeterO.Cbor.CBORObject.DecodeFromBytes(cbor);

                // Extract authData
                if (cborObject.ContainsKey("authData"))
                {
                    var authDataObj = cborObject["authData"];
                    if (authDataObj.Type == PeterO.Cbor.CBORType.ByteString)
                    {
                        attestation.AuthData = authDataObj.GetByteString();
                    }
                    else
                    {
                        attestation.AuthData = new byte[0];
                    }
                }
                else
                {
                    attestation.AuthData = new byte[0];
                }

                // Extract fmt (format)
                if (cborObject.ContainsKey("fmt"))
                {
                    // AsString throws on a non-text fmt; the catch below then also empties
                    // AuthData even though it was already read.
                    attestation.Fmt = cborObject["fmt"].AsString();
                }

                // Extract attStmt (attestation statement)
                if (cborObject.ContainsKey("attStmt"))
                {
                    attestation.AttStmt = new Dictionary<string, object>();
                    var attStmtObj = cborObject["attStmt"];
                    foreach (var key in attStmtObj.Keys)
                    {
                        // Values stay as CBORObject instances boxed as object; a non-text key
                        // throws and also ends in the catch.
                        attestation.AttStmt[key.AsString()] = attStmtObj[key];
                    }
                }
            }
            catch (Exception)
            {
                // Resetting AuthData here discards any authData already extracted, so a failure
                // while reading fmt or attStmt rejects the registration.
                attestation.AuthData = new byte[0];
            }

            return attestation;
        }

        /// <summary>
        /// Reads from start: a 16-byte AAGUID, a 2-byte big-endian credential ID length, the ID,
        /// then everything to the end of authData as the COSE public key. With start 37 and length
        /// bytes 0x00 0x40: length 64, ID at bytes 55–118, key from byte 119. Any bytes after the
        /// key stay in PublicKey; too-short authData throws from Array.Copy.
        /// </summary>
        private CredentialData ExtractCredentialData(byte[] authData, int start)
        {
            var credData = new CredentialData();

            // AAGUID (16 bajtů)
            byte[] aaguid = new byte[16];
            Array.Copy(authData, start, aaguid, 0, 16);

            // Credential ID Length (2 bajty)
            int credIdLength = (authData[start + 16] << 8) | authData[start + 17];

            // Credential ID
            credData.CredentialId = new byte[credIdLength];
            Array.Copy(authData, start + 18, credData.CredentialId, 0, credIdLength);

            // Public Key (COSE format) - zbytek dat
            int pkStart = start + 18 + credIdLength;
            // If authData ends right after the ID, pkLength is 0 and PublicKey is empty; a
            // negative length makes the allocation throw.
            int pkLength = authData.Length - pkStart;
            credData.PublicKey = new byte[pkLength];
            Array.Copy(authData, pkStart, credData.PublicKey, 0, pkLength);

            return credData;
        }

        /// <summary>
        /// Returns true only if the key has 32-byte X and Y, can be created as a .NET ECDsa key
        /// without error, and BouncyCastle accepts the signature; the .NET key object itself is not
        /// used for verifying. Any exception yields false.
        /// </summary>
        private bool VerifySignatureES256(byte[] cosePublicKey, byte[] data, byte[] signature)
        {
            try
            {
                // Parse COSE public key
                var ecParams = ParseCOSEPublicKey(cosePublicKey);

                // Validate the EC parameters
                if (ecParams.Q.X == null || ecParams.Q.Y == null ||
                    ecParams.Q.X.Length != 32 || ecParams.Q.Y.Length != 32)
                {
                    return false;
                }

                // The key must be importable as a .NET ECDsa key
                using (System.Security.Cryptography.ECDsa.Create(ecParams))
                {
                    // Verify with BouncyCastle
                    try
                    {
                        // The COSE key bytes are decoded a second time inside this call.
                        var bcResult = VerifySignatureES256_BouncyCastle(cosePublicKey, data, signature);
                        if (bcResult)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // Exception intentionally ignored
                    }

                    return false;
                }
            }
            catch (Exception)
            {
                // Exception intentionally ignored
                return false;
            }
        }

        /// <summary>
        /// Reads only labels -2 (x) and -3 (y); kty, alg and crv are not checked and the curve is
        /// always P-256. A missing label leaves that coordinate null, which callers reject through
        /// their length check. If decoding throws, both coordinates become new 32-byte arrays
        /// instead of null.
        /// </summary>
        public ECParameters ParseCOSEPublicKey(byte[] coseKey)
        {
            // Create ECParameters structure for P-256 curve
            var ecParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256
            };

            try
            {
                // Parování pomocí PeterO.Cbor
                var cborObject = PeterO.Cbor.CBORObject.DecodeFromBytes(coseKey);

                // COSE key parameters (RFC 8152)
                // 1 (kty) = 2 (EC2)
                // 3 (alg) = -7 (ES256) or -257 (RS256)
                // -1 (crv) = 1 (P-256)
                // -2 (x) = 32 bytes
                // -3 (y) = 32 bytes

                if (cborObject.ContainsKey((object)(-2))) // x
                {
                    // GetByteString throws for a value that is not a byte string, which lands in
                    // the fallback below.
                    var xBytes = cborObject[-2].GetByteString();
                    ecParams.Q.X = xBytes;
                }

                if (cborObject.ContainsKey((object)(-3))) // y
                {
                    var yBytes = cborObject[-3].GetByteString();
                    ecParams.Q.Y = yBytes;
                }
            }
            catch (Exception)
            {
                // Fallback - create empty arrays if parsing fails
                ecParams.Q.X = new byte[32];
                ecParams.Q.Y = new byte[32];
            }

            return ecParams;
        }

        #region BouncyCastle Verification Methods

        private bool VerifySignatureES256_BouncyCastle(byte[] cosePublicKey, byte[] data, byte[] signature)
        {
            try
            {
                // Parse COSE public key using existing method
                var ecParams = ParseCOSEPublicKey(cosePublicKey);

                // Validate the EC parameters
                if (ecParams.Q.X == null || ecParams.Q.Y == null ||
                    ecParams.Q.X.Length != 32 || ecParams.Q.Y.Length != 32)
                {
                    return false;
                }

                // Create BouncyCastle curve parameters
                X9ECParameters curve = SecNamedCurves.GetByName("secp256r1"); // P-256
                // Domain parameters come from the named secp256r1 curve, the same curve as P-256
                // in the .NET check.
                ECDomainParameters domainParams = new ECDomainParameters(
                    curve.Curve, curve.G, curve.N, curve.H);

                // Convert ECParameters to BouncyCastle format
                var pubKeyPoint = curve.Curve.CreatePoint(
                    new BigInteger(1, ecParams.Q.X),
                    new BigInteger(1, ecParams.Q.Y));

                // X and Y are read as unsigned big-endian integers (sign 1), so a leading byte of
                // 0x80 or more is not taken as negative.
                ECPublicKeyParameters pubKey = new ECPublicKeyParameters(pubKeyPoint, domainParams);

                // Verify signature
                ISigner signer = SignerUtilities.GetSigner("SHA256withECDSA");
                // Init with false sets verification mode; "SHA256withECDSA" hashes the data itself
                // and expects an ASN.1 DER signature, the form WebAuthn uses for ES256.
                signer.Init(false, pubKey);
                signer.BlockUpdate(data, 0, data.Length);

                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                // Invalid points and malformed signatures surface as exceptions and return false.
                return false;
            }
        }

        /// <summary>RS256: a COSE RSA key (-1 modulus, -2 exponent) and a PKCS#1 v1.5 signature over SHA-256.</summary>
        private bool VerifySignatureRS256_BouncyCastle(PeterO.Cbor.CBORObject coseKey, byte[] data, byte[] signature)
        {
            try
            {
                // In COSE RSA keys label -1 holds the modulus and -2 the public exponent, both
                // unsigned big-endian; a missing or non-byte-string label throws and returns
                // false.
                var pubKey = new RsaKeyParameters(false, new BigInteger(1, coseKey[-1].GetByteString()), new BigInteger(1, coseKey[-2].GetByteString()));
                ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                signer.Init(false, pubKey);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #endregion
    }
}
