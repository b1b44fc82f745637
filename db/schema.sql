-- Tables of EKU_WcfService (SQL Server), with the columns that src/EkuService.cs reads and writes.
CREATE TABLE [KK_Technik] (
    [Kod] NVARCHAR(20), [UserName] NVARCHAR(50), [Heslo] NVARCHAR(50), [Stredisko] NVARCHAR(10)
);
CREATE TABLE [KK_Staje] (
    [Cislo] NVARCHAR(20), [Nazev] NVARCHAR(100), [ChovatelKod] NVARCHAR(20), [ChovatelNazev] NVARCHAR(100),
    [Zootechnik] NVARCHAR(100), [MetodaPlneni] NVARCHAR(10), [k305] INT, [PocetDojeni] INT, [Lab] NVARCHAR(20)
);
CREATE TABLE [KK_Stav] (
    [id] INT, [Stav] NVARCHAR(50)
);
CREATE TABLE [KK_Rozbory] (
    [ID] INT, [StajCislo] NVARCHAR(20), [DatumKontroly] DATETIME, [DatumOdeslani] DATETIME, [DatumNadoju] DATETIME,
    [Stav] INT, [Doba] INT, [Interval] INT, [TechnikKod] NVARCHAR(20), [SB] NVARCHAR(1), [Mocovina] NVARCHAR(1),
    [ZakladniRozbor] NVARCHAR(1), [SvozMisto] INT
);
CREATE TABLE [KK_RozborLine] (
    [ID] INT IDENTITY(1,1) PRIMARY KEY, [RozborID] INT, [Zmena] NVARCHAR(10), [Dny] INT, [Zeme] NVARCHAR(10), [Cislo] NVARCHAR(20),
    [Mleko0] DECIMAL(9,2), [Mleko1] DECIMAL(9,2), [Mleko2] DECIMAL(9,2), [Mleko] DECIMAL(9,2), [VzorekCislo] INT, [VzorekEAN] BIGINT,
    [KodZmeny] NVARCHAR(10), [Status] NVARCHAR(10), [TypVzorku] NVARCHAR(10), [Obojek] NVARCHAR(20), [Mocovina] NVARCHAR(1),
    [SB] NVARCHAR(1), [ZakladniRozbor] NVARCHAR(1), [MlekoPredesle] DECIMAL(9,2), [Poznamka] NVARCHAR(500)
);
CREATE TABLE [KK_RozborLine_Send] (
    [ID] INT IDENTITY(1,1) PRIMARY KEY, [RozborID] INT, [idPDA] INT, [Zmena] NVARCHAR(10), [Dny] INT, [Zeme] NVARCHAR(10), [Cislo] NVARCHAR(20),
    [Mleko0] DECIMAL(9,2), [Mleko1] DECIMAL(9,2), [Mleko2] DECIMAL(9,2), [Mleko] DECIMAL(9,2), [VzorekCislo] INT, [VzorekEAN] BIGINT,
    [KodZmeny] NVARCHAR(10), [Status] NVARCHAR(10), [TypVzorku] NVARCHAR(10), [Obojek] NVARCHAR(20), [Mocovina] NVARCHAR(1),
    [SB] NVARCHAR(1), [ZakladniRozbor] NVARCHAR(1), [Poznamka] NVARCHAR(500), [TechnikKod] NVARCHAR(20)
);
CREATE TABLE [KK_HZOP] (
    [ID] UNIQUEIDENTIFIER, [RozborID] INT, [Zeme] NVARCHAR(10), [Zvire] NVARCHAR(20), [Zmena] NVARCHAR(10), [Oteleni] NVARCHAR(30),
    [Obvod] NVARCHAR(10), [Pohlavi] NVARCHAR(10), [Prubeh] NVARCHAR(10), [TeleZeme] NVARCHAR(10), [TeleCislo] NVARCHAR(20),
    [Obojek] NVARCHAR(20), [Poznamka] NVARCHAR(500), [Chyba] NVARCHAR(500)
);
CREATE TABLE [KK_HZOP_Send] (
    [ID] UNIQUEIDENTIFIER, [RozborID] INT, [Zeme] NVARCHAR(10), [Zvire] NVARCHAR(20), [Zmena] NVARCHAR(10), [Oteleni] NVARCHAR(30),
    [Obvod] NVARCHAR(10), [Pohlavi] NVARCHAR(10), [Prubeh] NVARCHAR(10), [TeleZeme] NVARCHAR(10), [TeleCislo] NVARCHAR(20),
    [Obojek] NVARCHAR(20), [Poznamka] NVARCHAR(500), [Chyba] NVARCHAR(500), [ManualneZmeneno] INT, [OK] INT, [Smazat] INT,
    [TechnikKod] NVARCHAR(20)
);
CREATE TABLE [KK_SvoznaMista] (
    [Id] INT, [Misto] NVARCHAR(100), [Linka] NVARCHAR(50), [Majitel] NVARCHAR(100), [Poznamka] NVARCHAR(500), [Aktivni] INT,
    [Stredisko] NVARCHAR(10)
);
CREATE TABLE [KK_Nadoje] (
    [Staj] NVARCHAR(20), [Datum] DATETIME, [Cislo] NVARCHAR(20), [Mleko] DECIMAL(9,2), [identifikace] NVARCHAR(50),
    [Oteleni] DATETIME, [Dny] INT
);
CREATE TABLE [KK_Identifikace] (
    [ID] INT, [Cislo] NVARCHAR(20), [Identifikace] NVARCHAR(50), [Staj] NVARCHAR(20), [Datum] DATETIME
);
CREATE TABLE [KK_Kufr] (
    [Id] INT IDENTITY(1,1) PRIMARY KEY, [RozborId] INT, [KufrCislo] INT, [RadekCislo] INT, [SloupecCislo] INT,
    [EAN] NVARCHAR(20), [Obojek] NVARCHAR(20), [CisloZvirete] NVARCHAR(20)
);
CREATE TABLE [BednyMobil] (
    [akce] INT, [technik] NVARCHAR(50), [misto] NVARCHAR(50), [rp] NVARCHAR(50), [bedny] NVARCHAR(MAX), [datumcas] DATETIME
);
