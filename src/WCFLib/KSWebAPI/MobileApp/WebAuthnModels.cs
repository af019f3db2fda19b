using System.Collections.Generic;

namespace WCFLib.KSWebAPI.MobileApp
{
    #region WebAuthn Options Models

    /// <summary>
    /// Options pro zahájení registrace WebAuthn
    /// </summary>
    public class WebAuthnRegistrationOptions
    {
        public string Challenge { get; set; }
        public RelyingParty Rp { get; set; }
        public UserInfo User { get; set; }
        public PubKeyCredParam[] PubKeyCredParams { get; set; }
        /// <summary>
        /// The timeout is in milliseconds.
        /// </summary>
        public int Timeout { get; set; }
        public AuthenticatorSelection AuthenticatorSelection { get; set; }
        public string Attestation { get; set; }
        /// <summary>
        /// These are the credentials the authenticator should refuse to register again.
        /// </summary>
        public List<WebAuthnCredentialDescriptor> ExcludeCredentials { get; set; }
    }

    /// <summary>
    /// Options pro zahájení přihlášení WebAuthn
    /// </summary>
    public class WebAuthnAuthenticationOptions
    {
        public string Challenge { get; set; }
        public int Timeout { get; set; }
        public string RpId { get; set; }
        /// <summary>
        /// An empty list lets the client pick any credential for this RP.
        /// </summary>
        public List<WebAuthnCredentialDescriptor> AllowCredentials { get; set; }
        public string UserVerification { get; set; }
    }

    /// <summary>
    /// Relying Party informace
    /// </summary>
    public class RelyingParty
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// User informace pro registraci
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// This is the Base64Url of the UTF-8 text of the personal number, as built in
        /// GenerateRegistrationOptions.
        /// </summary>
        public string Id { get; set; }          // Base64 encoded user ID
        public string Name { get; set; }        // Uživatelské jméno
        public string DisplayName { get; set; } // Zobrazované jméno
    }

    /// <summary>
    /// Podporované algoritmy pro public key
    /// </summary>
    public class PubKeyCredParam
    {
        public string Type { get; set; }    // "public-key"
        public int Alg { get; set; }        // -7 pro ES256, -257 pro RS256
    }

    /// <summary>
    /// Požadavky na typ authenticatoru
    /// </summary>
    public class AuthenticatorSelection
    {
        public string AuthenticatorAttachment { get; set; } // "platform" nebo "cross-platform"
        public bool RequireResidentKey { get; set; }
        public string UserVerification { get; set; }        // "required", "preferred", "discouraged"
    }

    /// <summary>
    /// Popis existujícího credentials (pro exclude/allow list)
    /// </summary>
    public class WebAuthnCredentialDescriptor
    {
        public string Type { get; set; }        // vždy "public-key"
        public string Id { get; set; }          // Base64 encoded credential ID
        public string[] Transports { get; set; } // ["internal", "usb", "nfc", "ble"]
    }

    #endregion

    #region WebAuthn Response Models

    /// <summary>
    /// Response z WebAuthn registrace
    /// </summary>
    public class WebAuthnCredentialResponse
    {
        /// <summary>
        /// The lower-case names match the JSON keys the client sends, since no JsonProperty
        /// attributes are used.
        /// </summary>
        public string id { get; set; }              // Base64URL encoded credential ID
        public string type { get; set; }            // vždy "public-key"
        public string rawId { get; set; }           // Base64URL encoded raw credential ID
        public WebAuthnAttestationResponse response { get; set; }
        public string authenticatorAttachment { get; set; } // "platform" nebo "cross-platform"
        public Dictionary<string, object> clientExtensionResults { get; set; }

        // Transports (volitelné)
        public string[] transports { get; set; }
    }

    /// <summary>
    /// Attestation response obsahující clientDataJSON, attestationObject, authenticatorData, publicKey
    /// </summary>
    public class WebAuthnAttestationResponse
    {
        /// <summary>
        /// The text is passed directly to VerifyRegistration as clientDataJSON.
        /// </summary>
        public string clientDataJSON { get; set; }      // Base64URL encoded
        /// <summary>
        /// This is decoded as CBOR, and only authData, fmt and attStmt are read.
        /// </summary>
        public string attestationObject { get; set; }   // Base64URL encoded (CBOR)
        public string[] transports { get; set; }        // ["internal", "usb", etc.]
        public string authenticatorData { get; set; }   // Base64URL encoded (může být null pokud attestationObject obsahuje vše)
        public string publicKey { get; set; }           // Base64URL encoded public key (volitelné, pokud není zahrnut v attestationObject)
        public int publicKeyAlgorithm { get; set; }     // -7 (ES256) nebo -257 (RS256)
    }

    /// <summary>
    /// Response z WebAuthn přihlášení
    /// </summary>
    public class WebAuthnAuthenticationResponse
    {
        public string clientDataJSON { get; set; }
        public string authenticatorData { get; set; }
        public string signature { get; set; }
        /// <summary>
        /// This is only filled in for resident keys. Registration sets RequireResidentKey to false.
        /// </summary>
        public string userHandle { get; set; }  // Volitelné pro resident keys
    }

    #endregion

    #region Data Transfer Models

    /// <summary>
    /// Request pro registraci biometrického přihlášení
    /// </summary>
    public class WebAuthnRegistrationData
    {
        public decimal os_cislo { get; set; }
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string app_name { get; set; }
        public string host_name { get; set; }
        public string origin { get; set; }
        public WebAuthnCredentialResponse credential { get; set; }
    }

    #endregion

    #region Helper Classes

    /// <summary>
    /// Client data parsed z clientDataJSON
    /// </summary>
    public class ClientData
    {
        public string Type { get; set; }        // "webauthn.create" nebo "webauthn.get"
        /// <summary>
        /// VerifyRegistration and VerifyAuthentication compare this value to the issued challenge
        /// string exactly.
        /// </summary>
        public string Challenge { get; set; }   // Base64URL encoded challenge
        /// <summary>
        /// This is compared exactly with the origin given to the WebAuthnHelper constructor.
        /// </summary>
        public string Origin { get; set; }      // Origin stránky
        public bool CrossOrigin { get; set; }   // Optional
    }

    /// <summary>
    /// Attestation object parsed z CBOR
    /// </summary>
    public class AttestationObject
    {
        /// <summary>
        /// This is never null after parsing. Failures leave it as an empty array.
        /// </summary>
        public byte[] AuthData { get; set; }
        public string Fmt { get; set; }         // Format (např. "none", "packed")
        public Dictionary<string, object> AttStmt { get; set; }
    }

    /// <summary>
    /// Credential data extracted from authData
    /// </summary>
    public class CredentialData
    {
        public byte[] CredentialId { get; set; }
        /// <summary>
        /// These are the raw COSE key bytes, to be stored and later passed to VerifyAuthentication.
        /// </summary>
        public byte[] PublicKey { get; set; }
    }

    /// <summary>
    /// Result verifikace WebAuthn
    /// </summary>
    public class WebAuthnVerificationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public byte[] CredentialId { get; set; }
        public byte[] PublicKey { get; set; }

        /// <summary>
        /// A failed result leaves CredentialId and PublicKey null.
        /// </summary>
        public static WebAuthnVerificationResult Fail(string message)
        {
            return new WebAuthnVerificationResult { Success = false, ErrorMessage = message };
        }
    }

    #endregion
}
