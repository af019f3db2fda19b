-- Tables of this layer's own SQL (src/): the portal and data-API accounts and the WebAuthn
-- credentials and challenges. Columns as the code's SQL names them. Flags are 'a' (yes) / 'n' (no),
-- osobni cisla (os_cislo) are NUMERIC, dates are TEXT.

-- Authentication (mobile sign-in): portal accounts. heslo = HashAndCrypto.GetHash(password, Sha384, 44);
-- typ 'e' = external user; heslo_od = date the password was set ('yyyy-MM-dd');
-- spatne_heslo = wrong passwords in a row; zamek 'a' = locked; aktivovan 'n' = not activated (NULL = 'a').
CREATE TABLE IF NOT EXISTS prtl_users (login TEXT, os_cislo NUMERIC, typ TEXT, heslo TEXT, heslo_od TEXT, spatne_heslo INTEGER, zamek TEXT, aktivovan TEXT);

-- Security (data API): accounts; heslo = HashAndCryptoClass.GenerateSaltedHashBase64(password, pws), pws = the salt.
CREATE TABLE IF NOT EXISTS webapi_users (uzivatel TEXT, heslo TEXT, pws TEXT);

-- KSWebAPIMob, WebAuthn: registered credentials (credential_id and public_key base64, transports
-- comma-separated); last_used as 'yyyyMMddHHmmssfff'.
CREATE TABLE IF NOT EXISTS webauthn_creds (os_cislo NUMERIC, credential_id TEXT, public_key TEXT, transports TEXT, sign_counter NUMERIC, last_used TEXT, last_ip_address TEXT, last_user_agent TEXT, auth_count INTEGER);

-- KSWebAPIMob, WebAuthn: issued challenges; created_at, expires_at, used_at as 'yyyyMMddHHmmssfff'; used 1 = spent.
CREATE TABLE IF NOT EXISTS webauthn_chlgs (id INTEGER, os_cislo NUMERIC, challenge TEXT, chlg_type TEXT, created_at TEXT, expires_at TEXT, used INTEGER, used_at TEXT);
