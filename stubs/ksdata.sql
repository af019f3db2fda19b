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
    IdPoz INTEGER PRIMARY KEY, IdVazba INT, SysStav TEXT, FazeAkt INT, Storno INT, Prijmeni TEXT, Jmeno TEXT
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
