-- Tables of the stand-ins for the rest of the HR system (stubs/). Dates are TEXT 'yyyy-MM-dd',
-- flags are 'a' (yes) / 'n' (no), osobni cisla (os_cislo) are NUMERIC.

-- Parametry.ParametrCti, Funkce.Parametr_cti.Get: id_podniku NULL/0 = all companies,
-- platnost_od NULL = always valid (the latest valid platnost_od wins).
CREATE TABLE IF NOT EXISTS parametry (nazev TEXT, hodnota TEXT, id_podniku INTEGER, platnost_od TEXT);

-- Obecne.ReadGlobalResource.ZmenaTextu: translations of [%...%] texts.
CREATE TABLE IF NOT EXISTS texty (klic TEXT, text TEXT);

-- SpravaUziv: system users; heslo = HashAndCrypto.GetHash(password, Sha384, 0) = Base64(SHA-384(UTF-8)).
CREATE TABLE IF NOT EXISTS uzivatele (login TEXT, heslo TEXT, os_cislo NUMERIC, zamek TEXT);

-- Prava: roles, the actions each role allows, roles given to users; vychozi = 'a' marks default roles.
CREATE TABLE IF NOT EXISTS role (id_role INTEGER, nazev TEXT, vychozi TEXT);
CREATE TABLE IF NOT EXISTS role_akce (id_role INTEGER, akce INTEGER);
CREATE TABLE IF NOT EXISTS uziv_role (login TEXT, id_role INTEGER);

-- Prava.UzivProfily, SpravaUziv.Prava_pro_uzivatele: profiles and their roles; vychozi = 'a' marks default profiles.
CREATE TABLE IF NOT EXISTS profily (id_profil INTEGER, nazev TEXT, vychozi TEXT);
CREATE TABLE IF NOT EXISTS profily_role (id_profil INTEGER, id_role INTEGER);
CREATE TABLE IF NOT EXISTS uziv_profily (login TEXT, id_profil INTEGER);

-- Globals.CreateRadPrava: employees (os_cislo_povolene) whose data os_cislo may see besides his own.
CREATE TABLE IF NOT EXISTS rad_prava (os_cislo NUMERIC, os_cislo_povolene NUMERIC);

-- Obecne.ViceIco: companies and their current period (first day of the month).
CREATE TABLE IF NOT EXISTS cis_podniky (id_podniku INTEGER, nazev TEXT, akt_obdobi TEXT);

-- Funkce.Prac_pom, Obecne.ViceIco: employments; datum_ukonc NULL = open-ended.
CREATE TABLE IF NOT EXISTS prac_pomery (os_cislo NUMERIC, cislo_pom INTEGER, id_podniku INTEGER, datum_nastupu TEXT, datum_ukonc TEXT, omez_ruzne_prac TEXT, omez_ruzne_proj TEXT);

-- Ciselniky: code lists.
CREATE TABLE IF NOT EXISTS cis_rodinny_stav (kod TEXT, nazev TEXT, cely_nazev TEXT);
CREATE TABLE IF NOT EXISTS cis_typ_kal (kod INTEGER, nazev TEXT);
CREATE TABLE IF NOT EXISTS cis_typ_mzdy (kod INTEGER, nazev TEXT);
-- attendance codes; terminal = 'a' shows the code on the terminal; dch_kody_pom limits one employment to its own codes.
CREATE TABLE IF NOT EXISTS cis_dch_kody (kod INTEGER, nazev TEXT, zkratka TEXT, barva_back TEXT, barva_fore TEXT, terminal TEXT, poradi INTEGER);
CREATE TABLE IF NOT EXISTS dch_kody_pom (os_cislo NUMERIC, cislo_pom INTEGER, kod INTEGER);
CREATE TABLE IF NOT EXISTS cis_zdrav_poj (cislo TEXT, nazev TEXT, cely_nazev TEXT);
CREATE TABLE IF NOT EXISTS cis_statni_prisl (kod_ciselny TEXT, kod_znakovy TEXT, kod_znakovy2 TEXT, cesky TEXT, anglicky TEXT, clen_eu TEXT, priorita INTEGER);
-- persons and institutions by kind (druh 'ba' = banks: c_pole1 bank code, c_pole2 SWIFT).
CREATE TABLE IF NOT EXISTS cis_osoby (druh TEXT, nazev TEXT, c_pole1 TEXT, c_pole2 TEXT);

-- Sluzebky: vehicles, fuels, business trips for the overlap check (times 'HH:mm').
CREATE TABLE IF NOT EXISTS slc_vozidla (spz TEXT, ev_cislo NUMERIC, typ_dopravy TEXT, nazev TEXT, spotreba NUMERIC, zal NUMERIC, cislo_karty NUMERIC, cely_nazev TEXT, cislo1 NUMERIC, cislo2 NUMERIC, cislo3 NUMERIC, os_cislo NUMERIC, soukromy_uzivatel NUMERIC);
CREATE TABLE IF NOT EXISTS slc_cis_phm (id INTEGER, nazev TEXT);
CREATE TABLE IF NOT EXISTS slc_cesty (ev_cislo INTEGER, os_cislo NUMERIC, dat_od TEXT, cas_od TEXT, dat_do TEXT, cas_do TEXT);

-- Pozadavky.PozadavekZpracovaniAbstract: request type and expiry; platnost_do_spec 'KONECNE_DATUM' or 'OBDOBI'.
CREATE TABLE IF NOT EXISTS pozadavky_expirace (id_poz INTEGER, typ TEXT, referencni_datum TEXT, platnost_do TEXT, platnost_do_spec TEXT);
