-- A small sample of Uni ERP rows for the example run.
INSERT INTO y.Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES
  (2, 10, 'Anlegg', 0, NOW()), (2, 20, 'Verksted', 0, NOW()),
  (1, 100, 'Nybygg Sentrum', 0, NOW()), (1, 200, 'Veiprosjekt E6', 0, NOW());
INSERT INTO c.c_Name (ID, Name) VALUES (1, 'Kari Nordmann'), (2, 'Ola Hansen'), (3, 'Per Olsen');
INSERT INTO c.tl_Employee (EmployeeNumber, NameID, Dim2, LastEdit) VALUES (1001, 1, 10, NOW()), (1002, 2, 20, NOW()), (1003, 3, NULL, NOW());
INSERT INTO c.c_Phone (NameLink, Phone, phonetype, standard) VALUES (1, '91234567', 150102, 1), (2, '92345678', 150102, 1);
INSERT INTO c.c_Email (NameLink, mailadr, standard) VALUES (1, 'kari@example.no', 1);
INSERT INTO y.LN_EmployeeDetails (EmpNo, EmpStatus) VALUES (1001, 0), (1002, 0), (1003, 0);
INSERT INTO c.VARER (Varenr, Varenavn1, Varenavn2, Status, ArticleType, LastEdit) VALUES
  ('M1', 'Gravemaskin', 'CAT 320', NULL, 3, NOW()), ('M2', 'Hjullaster', 'Volvo L60', NULL, 3, NOW()), ('A1', 'Spiker', '', NULL, 1, NOW());
INSERT INTO c.ORDRE (Ordrenr, Fritekst, Kommentarer, dim1, ms_avsluttet, LastEdit) VALUES
  (5001, 'Graving av tomt', 'Grunnarbeid', 100, 0, NOW()), (5002, 'Betong', 'Fundament', 100, 0, NOW()), (6001, 'Asfalt', 'Dekke', 200, 0, NOW());
INSERT INTO t.SmartdokOrderActive (OrderRef, SyncActive, SyncDate, LastEdit) VALUES (5001, 0, '1990-01-01', NOW());
INSERT INTO t.Activities (ActivityID, ToInvoice) VALUES (10, 1), (50, 0);
