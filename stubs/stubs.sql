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

-- Stand-in for the HR system's data API (AlriDor.KSDataAPI.KSData): one table per item group that
-- the service layer names, with the items the code names for that group as columns. KSData serves
-- only tables whose name starts with a capital letter, so the other stand-ins' lower-case tables
-- are never item groups.
-- KSData maps the declared type to the .NET type the callers read: INTEGER/INT -> int,
-- SMALLINT -> short, NUMERIC -> decimal, DATETIME -> DateTime, TEXT -> string; a column declared
-- with a .NET class name holds that object as JSON. Ids the code reads are INTEGER PRIMARY KEY, so
-- an insert without one gets the next rowid.

-- Master data, employment, workplaces
CREATE TABLE IF NOT EXISTS KmenoveUdaje (
    OsCislo NUMERIC, Jmeno TEXT, Prijmeni TEXT, Titul TEXT, TitulZa TEXT, RodneJmeno TEXT,
    RodneCislo TEXT, MistoNarozeni TEXT, RodinStav TEXT, StPrisl TEXT, KmenStr TEXT,
    DatumNastupu DATETIME, Datum1Nast DATETIME, DatumVystupu DATETIME,
    TrUlice TEXT, TrCislo TEXT, MistoTrv TEXT, PscTrv TEXT, PostaTrv TEXT, StatAdr TEXT,
    PrUlice TEXT, PrCislo TEXT, MistoPrech TEXT, PscPrech TEXT, PostaPrech TEXT, PrechStatAdr TEXT,
    CisloOp TEXT, OpPlat DATETIME, CisloPasu TEXT, PasPlat DATETIME, VydavatelPasu TEXT,
    ZdravPoj INT, ZdravPojOd DATETIME, MinZdravPoj TEXT, IdPodniku INT
);
CREATE TABLE IF NOT EXISTS PracovniPomery (
    OsCislo NUMERIC, CisloPom SMALLINT, IdPracmist INT, PovFunkce TEXT, DruhPom TEXT, DruhPomJ TEXT,
    PracStr TEXT, TypKal SMALLINT, Smena SMALLINT, DatumNastupu DATETIME, DatumUkonc DATETIME,
    ZkDoba DATETIME, DobaUvazku TEXT, TypMzdy SMALLINT, Trida TEXT, MzdStup TEXT,
    Tarif NUMERIC, OsHodn NUMERIC, PremCast NUMERIC, VychoziPomer TEXT
);
CREATE TABLE IF NOT EXISTS PracovniPostup (
    OsCislo NUMERIC, CisloPom SMALLINT, Tarif NUMERIC, OsHodn NUMERIC, PremCast NUMERIC,
    PlatnostOd DATETIME, PlatnostDo DATETIME
);
CREATE TABLE IF NOT EXISTS PracovniMista (IdPracmist INT, CisPracmist TEXT, NazPracmist TEXT);
CREATE TABLE IF NOT EXISTS Podniky (IdPodniku INT, Ico TEXT);
CREATE TABLE IF NOT EXISTS Kontakty (OsCislo NUMERIC, Specifikace TEXT, Hodnota TEXT);
CREATE TABLE IF NOT EXISTS Vzdelani (
    OsCislo NUMERIC, Stupen TEXT, Obor TEXT, Zamereni TEXT, RokUkonc SMALLINT, DruhZkousky TEXT
);
CREATE TABLE IF NOT EXISTS JazykoveZnalosti (OsCislo NUMERIC, Jazyk TEXT, Stupen TEXT, DruhZkousky TEXT);
CREATE TABLE IF NOT EXISTS Poznamky (OsCislo NUMERIC, ProgJmeno TEXT, Hlavicka TEXT, Obsah TEXT);
CREATE TABLE IF NOT EXISTS Platby (
    OsCislo NUMERIC, VychoziUcet TEXT, CisloPlatby TEXT, CisloBanky TEXT, Iban TEXT, Swift TEXT,
    VarSymb TEXT, SpecSymb TEXT
);

-- Code lists
CREATE TABLE IF NOT EXISTS DruhyPracPom (UzivDruh TEXT, Vyznam TEXT);
CREATE TABLE IF NOT EXISTS Strediska (Str TEXT, Nazev TEXT);
CREATE TABLE IF NOT EXISTS DelkyUvazku (Cislo TEXT, Vyznam TEXT);
CREATE TABLE IF NOT EXISTS ZdravotniPojistovny (Cislo INT, Nazev TEXT);
CREATE TABLE IF NOT EXISTS CiselnikStupnuVzdelani (Stupen TEXT, Vyznam TEXT);
CREATE TABLE IF NOT EXISTS CiselnikOboruVzdelani (Obor TEXT, Vyznam TEXT);
CREATE TABLE IF NOT EXISTS StupneJazZnalosti (Cislo TEXT, Vyznam TEXT);
CREATE TABLE IF NOT EXISTS CiselnikJazyku (Jazyk TEXT, Nazev TEXT);
CREATE TABLE IF NOT EXISTS DochazkoveKody (VyrKod INT, Nazev TEXT, Zpusob TEXT);
CREATE TABLE IF NOT EXISTS SluzCestyCiselnikDruhDopravy (Kod TEXT, Nazev TEXT, VyberVozu TEXT, KmPov TEXT);
CREATE TABLE IF NOT EXISTS SluzCestyCiselnikStravovaniZahranicni (Zeme TEXT, ZemeDisplay TEXT);
CREATE TABLE IF NOT EXISTS CestovniPrikazVozidla (Spz TEXT, Nazev TEXT, CelyNazev TEXT);

-- Pay, leave, shifts, attendance
CREATE TABLE IF NOT EXISTS KumulacePoVyuctovani (OsCislo NUMERIC, Datum DATETIME, Hruba NUMERIC, Cista NUMERIC);
CREATE TABLE IF NOT EXISTS VyplListky (OsCislo NUMERIC, Obdobi DATETIME, Listek TEXT);
CREATE TABLE IF NOT EXISTS Dovolena (
    OsCislo NUMERIC, CisloPom SMALLINT, Datum DATETIME, Zustatek NUMERIC, ZustMinul NUMERIC,
    NarokLetos NUMERIC, Cerpana NUMERIC, PozSchvaleno NUMERIC, PozZazadano NUMERIC, PozZustatek NUMERIC
);
CREATE TABLE IF NOT EXISTS RozvrhySmen (
    OsCislo NUMERIC, CisloPom SMALLINT, Datum DATETIME, Delka NUMERIC, Svatek TEXT, Zacatek TEXT
);
-- Data holds the month's attendance (AlriDor.Dochazka.ResultD4) as JSON; the options OsCislo,
-- CisloPom and Obdobi that Dochazka.cs passes select the row.
CREATE TABLE IF NOT EXISTS Dochazka2024 (
    OsCislo NUMERIC, CisloPom SMALLINT, Obdobi DATETIME, Data "AlriDor.Dochazka.ResultD4"
);
CREATE TABLE IF NOT EXISTS ImportPruchodu (
    OsCislo NUMERIC, CisloPom SMALLINT, Kod INT, Cas DATETIME, NazevZarizeni TEXT
);

-- Requests and their workflow
CREATE TABLE IF NOT EXISTS SeznamPozadavku (
    IdPoz INTEGER PRIMARY KEY, IdVazba INT, OsCislo NUMERIC, Prijmeni TEXT, Jmeno TEXT, Typ TEXT, Stav TEXT,
    SysStav TEXT, Storno INT, FazeAkt INT, DatumPodani DATETIME, DatumOd DATETIME, DatumDo DATETIME,
    Duvod TEXT, Schvalovatel NUMERIC, PlatnostDo DATETIME
);
CREATE TABLE IF NOT EXISTS PozadavkyDovolena (
    IdPoz INTEGER PRIMARY KEY, OsCislo NUMERIC, CisloPom SMALLINT, DatumOd DATETIME, DatumDo DATETIME,
    PulDen TEXT, Duvod TEXT, VyriditDo DATETIME, Prijmeni TEXT, Jmeno TEXT, Stav TEXT, Storno INT,
    Expiroval TEXT
);
CREATE TABLE IF NOT EXISTS PozadavkyNepritomnost (
    IdPoz INTEGER PRIMARY KEY, OsCislo NUMERIC, CisloPom SMALLINT, Kod INT, DatumOd DATETIME,
    DatumDo DATETIME, Datumy TEXT, MinOd INT, MinDo INT, Doba INT, Duvod TEXT, VyriditDo DATETIME,
    Prijmeni TEXT, Jmeno TEXT, Stav TEXT, Storno INT, Expiroval TEXT
);
CREATE TABLE IF NOT EXISTS PozadavkyStornoNepritomnosti (
    IdPoz INTEGER PRIMARY KEY, IdPozStorno INT, OsCislo NUMERIC, DatumOd DATETIME, Duvod TEXT,
    Prijmeni TEXT, Jmeno TEXT, Stav TEXT, Typ TEXT, Agenda TEXT, Expiroval TEXT
);
CREATE TABLE IF NOT EXISTS PozadavkyZmenaUctu (
    IdPoz INTEGER PRIMARY KEY, OsCislo NUMERIC, CisloUctu TEXT, KodBanky TEXT, Iban TEXT, Swift TEXT,
    VarSymbol TEXT, SpecSymbol TEXT, PlatiOd TEXT, VyriditDo DATETIME,
    PredchoziCisloUctu TEXT, PredchoziKodBanky TEXT, PredchoziIban TEXT, PredchoziSwift TEXT,
    PredchoziVarSymbol TEXT, PredchoziSpecSymbol TEXT, PredchoziIdPlatby INT
);
CREATE TABLE IF NOT EXISTS PozadavkyZmenaOsobnichUdaju (
    IdPoz INTEGER PRIMARY KEY, OsCislo NUMERIC, Jmeno TEXT, Prijmeni TEXT, Titul TEXT, TitulZa TEXT,
    RodneJmeno TEXT, MistoNarozeni TEXT, RodinStav TEXT, StPrisl TEXT,
    CisloOp TEXT, CisloOpPlatnost DATETIME, CisloPasu TEXT, CisloPasuPlatnost DATETIME, PasVydal TEXT,
    TrUlice TEXT, TrCislo TEXT, MistoTrv TEXT, PscTrv TEXT, PostaTrv TEXT, StatAdr TEXT,
    PrUlice TEXT, PrCislo TEXT, MistoPrech TEXT, PscPrech TEXT, PostaPrech TEXT, PrechStatAdr TEXT,
    PrUlicePrazdny TEXT, PrMistoPrazdny TEXT, PrPostaPrazdny TEXT, PrechStatAdrPrazdny TEXT,
    ZdravPoj INT, ZdravPojOd DATETIME, Duvod TEXT
);
-- Business trips: InsertSluzebku names the companions Spolu1, Spolu2, ... (one per companion).
CREATE TABLE IF NOT EXISTS SluzebniCestyNepovolene (
    IdPoz INTEGER PRIMARY KEY, OsCislo NUMERIC, CisloPom SMALLINT, Zdroj TEXT, Typ TEXT,
    DatOd DATETIME, DatDo DATETIME, CasOd TEXT, CasDo TEXT, PocMisto TEXT, KonMisto TEXT, Cil TEXT,
    CilZeme TEXT, Ucel TEXT, DruhDopr TEXT, SouhlDne DATETIME, Spz TEXT, CisloPoj TEXT, VozNazev TEXT,
    PohonnaHmota TEXT, SpotrebaMesto NUMERIC, SpotrebaMimo NUMERIC, PrumSpotreba NUMERIC,
    Spolucestujici TEXT, Spolu1 NUMERIC, Spolu2 NUMERIC, Spolu3 NUMERIC, Spolu4 NUMERIC,
    Spolu5 NUMERIC, Spolu6 NUMERIC, Spolu7 NUMERIC, Spolu8 NUMERIC, Spolu9 NUMERIC, Spolu10 NUMERIC,
    EvCislo INT, Prijmeni TEXT, Jmeno TEXT
);
CREATE TABLE IF NOT EXISTS SluzebniCesty (
    EvCislo INT, OsCislo NUMERIC, Typ TEXT, DatOd DATETIME, DatDo DATETIME, CasOd TEXT, CasDo TEXT,
    PocMisto TEXT, KonMisto TEXT, Cil TEXT, CilZeme TEXT, Ucel TEXT, DruhDopr TEXT, Spolucestujici TEXT,
    Spz TEXT, VozNazev TEXT, Prijmeni TEXT, Jmeno TEXT
);
CREATE TABLE IF NOT EXISTS WorkflowVyberStavu (IdPoz INT, Hodnota TEXT, Popis TEXT, SysStav TEXT);
CREATE TABLE IF NOT EXISTS WorkflowProcess (IdPoz INTEGER PRIMARY KEY, Stav TEXT, Duvod TEXT);
CREATE TABLE IF NOT EXISTS WorkflowNastaveniUI (Stranka TEXT, NazevKontrolky TEXT, Vlastnost TEXT, Hodnota TEXT);

-- Deputies. CasOd and CasDo are text "yyyy-MM-dd HHmmss", as Zastupy.cs parses them. Switching a
-- deputy on inserts only Zastupovany and Zastupce, so an inserted row is a switched-on one
-- (Indik 2) from now.
CREATE TABLE IF NOT EXISTS ZastupPovoleni (
    Id INTEGER PRIMARY KEY, Zastupovany NUMERIC, Zastupce NUMERIC, IdPmZastupovany INT, IdPmZastupce INT,
    Indik INT, RoleId INT, CasOd TEXT, CasDo TEXT, Uziti TEXT, Oznameni TEXT
);
CREATE TABLE IF NOT EXISTS ZastupZapnuti (
    Id INTEGER PRIMARY KEY, Zastupovany NUMERIC, Zastupce NUMERIC, IdPmZastupovany INT, IdPmZastupce INT,
    Indik INT DEFAULT 2, RoleId INT,
    CasOd TEXT DEFAULT (strftime('%Y-%m-%d %H%M%S', 'now', 'localtime')), CasDo TEXT,
    Uziti TEXT, Oznameni TEXT
);

-- Notice board and surveys
CREATE TABLE IF NOT EXISTS Vyveska (
    Id INTEGER PRIMARY KEY, Nadpis TEXT, Text TEXT, Tlacitko TEXT, DatumOd DATETIME, DatumDo DATETIME,
    Publikovat INT, DataDok TEXT, PriponaDok TEXT, DataImg TEXT, PriponaImg TEXT
);
CREATE TABLE IF NOT EXISTS VyveskaZamestnanci (IdVyveska INT, OsCislo NUMERIC, Precteno TEXT, Zobrazeno TEXT);
CREATE TABLE IF NOT EXISTS Ankety (
    Id INTEGER PRIMARY KEY, Nazev TEXT, Text TEXT, DatumOd DATETIME, DatumDo DATETIME, Anonymni TEXT,
    ImgData TEXT, ImgPripona TEXT
);
CREATE TABLE IF NOT EXISTS AnketyVyplneni (IdAnkety INT, OsCislo NUMERIC, Vyplneno TEXT);
CREATE TABLE IF NOT EXISTS AnketyOtazky (Id INTEGER PRIMARY KEY, IdAnkety INT, Nazev TEXT, Povinne TEXT);
CREATE TABLE IF NOT EXISTS AnketyOdpovedi (Id INTEGER PRIMARY KEY, IdAnkety INT, IdOtazky INT, Nazev TEXT, Typ TEXT);
CREATE TABLE IF NOT EXISTS AnketyZamestnanci (IdOdpovedi INT, OsCislo NUMERIC, Odpoved TEXT);
