-- Test data for tests/test_jobs.py: one technician, his rozbory, lines, HZOP, svozná místa, nádoje, identifikace.
INSERT INTO [KK_Technik] ([Kod], [UserName], [Heslo], [Stredisko]) VALUES ('T01', '1001', 'heslo', '10'), ('T02', '1002', 'jine', '20');
INSERT INTO [KK_Staje] ([Cislo], [Nazev], [ChovatelKod], [ChovatelNazev], [Zootechnik], [MetodaPlneni], [k305], [PocetDojeni], [Lab])
VALUES ('S100', 'Staj Dolni', 'CH1', 'Chovatel Jedna', 'Novak', 'A4', 1, 2, 'L1'), ('S300', 'Staj Horni', 'CH3', 'Chovatel Tri', 'Dvorak', 'A4', 0, 3, NULL);
INSERT INTO [KK_Stav] ([id], [Stav]) VALUES (1, 'Novy'), (4, 'Uzavreny'), (7, 'Zruseny');
INSERT INTO [KK_Rozbory] ([ID], [StajCislo], [DatumKontroly], [DatumOdeslani], [DatumNadoju], [Stav], [Doba], [Interval], [TechnikKod], [SB], [Mocovina], [ZakladniRozbor], [SvozMisto])
VALUES (5, 'S100', '2026-12-01 05:00:00.000', NULL, '2026-12-01 18:00:00.000', 1, 24, 12, 'T01', 'A', NULL, 'A', 2),
       (6, 'S100', '2026-11-01 05:00:00.000', NULL, NULL, 4, 24, 12, 'T01', NULL, NULL, NULL, NULL),
       (7, 'S300', '2026-12-01 04:00:00.000', NULL, NULL, 1, 24, 8, 'T01', NULL, NULL, NULL, NULL),
       (8, 'S300', '2026-12-01 04:00:00.000', NULL, NULL, 1, 24, 8, 'T02', NULL, NULL, NULL, NULL);
INSERT INTO [KK_RozborLine] ([RozborID], [Zmena], [Dny], [Zeme], [Cislo], [Mleko0], [Mleko1], [Mleko2], [Mleko], [VzorekCislo], [VzorekEAN], [KodZmeny], [Status], [TypVzorku], [Obojek], [Mocovina], [SB], [ZakladniRozbor], [MlekoPredesle])
VALUES (5, 'N', 120, 'CZ', '100001', 0, 12.34, 10.5, 22.84, 1, 8590000000001, NULL, 'O', 'R', '11', 'N', 'A', 'A', 21.5),
       (6, 'N', 90, 'CZ', '100002', 0, 10, 10, 20, 2, 8590000000002, NULL, 'O', 'R', '12', 'N', 'N', 'N', NULL);
INSERT INTO [KK_HZOP] ([ID], [RozborID], [Zeme], [Zvire], [Zmena], [Oteleni], [Obvod], [Pohlavi], [Prubeh], [TeleZeme], [TeleCislo], [Obojek], [Poznamka])
VALUES ('6f1c1a52-0c1e-4c5e-9f0e-3d2b1a000001', 5, 'CZ', '100001', 'O', '2026.11.20', '1', 'B', '1', 'CZ', '200001', '11', NULL),
       ('6f1c1a52-0c1e-4c5e-9f0e-3d2b1a000002', 7, 'CZ', '300001', 'O', '2026.11.21', '1', 'J', '1', 'CZ', '200002', '31', NULL),
       ('6f1c1a52-0c1e-4c5e-9f0e-3d2b1a000003', 6, 'CZ', '100002', 'O', '2026.10.20', '1', 'B', '1', 'CZ', '200003', '12', NULL);
INSERT INTO [KK_SvoznaMista] ([Id], [Misto], [Linka], [Majitel], [Poznamka], [Aktivni], [Stredisko])
VALUES (1, 'Dolni Lhota', 'L1', 'ZD Lhota', NULL, 1, '10'), (2, 'Spolecne', 'L9', 'Mlekarna', 'vsem', 1, '99'),
       (3, 'Stare', 'L1', 'ZD Lhota', NULL, 0, '10'), (4, 'Cizi', 'L2', 'AG Jinde', NULL, 1, '20');
-- S100: the day of rozbor 5 (one in the morning, one in the evening, one a day late) and three earlier days for the average.
INSERT INTO [KK_Nadoje] ([Staj], [Datum], [Cislo], [Mleko], [identifikace], [Oteleni], [Dny])
VALUES ('S100', '2026-12-01 06:00:00.000', '100001', 12.34, '11', '2026-08-03 00:00:00.000', 120),
       ('S100', '2026-12-01 18:00:00.000', '100001', 10.5, '11', '2026-08-03 00:00:00.000', 120),
       ('S100', '2026-12-02 06:00:00.000', '100001', 11, '11', NULL, NULL),
       ('S100', '2026-11-28 06:00:00.000', '100001', 11, '11', NULL, NULL), ('S100', '2026-11-28 18:00:00.000', '100001', 10, '11', NULL, NULL),
       ('S100', '2026-11-29 06:00:00.000', '100001', 12, '11', NULL, NULL), ('S100', '2026-11-29 18:00:00.000', '100001', 10, '11', NULL, NULL),
       ('S100', '2026-11-30 06:00:00.000', '100001', 13, '11', NULL, NULL), ('S100', '2026-11-30 18:00:00.000', '100001', 10, '11', NULL, NULL),
-- S300 milks three times: rozbor 7 starts at 04:00.
       ('S300', '2026-12-01 07:00:00.000', '300001', 8, '31', NULL, NULL), ('S300', '2026-12-01 14:00:00.000', '300001', 7, '31', NULL, NULL),
       ('S300', '2026-12-01 22:00:00.000', '300001', 6, '31', NULL, NULL);
INSERT INTO [KK_Identifikace] ([ID], [Cislo], [Identifikace], [Staj], [Datum])
VALUES (1, '100001', '11', 'S100', '2026-11-30 10:00:00.000'), (2, '100002', '12', 'S100', NULL), (3, '300001', '31', 'S300', NULL);
