-- Stand-in for the Uni ERP's tables, as MariaDB DDL: only the columns the Smartdok sync and the
-- stand-in TransImport read and write.
CREATE TABLE c.ORDRE (Ordrenr INT PRIMARY KEY, Fritekst VARCHAR(255), Kommentarer VARCHAR(255),
  dim1 INT, ms_avsluttet INT DEFAULT 0, LastEdit DATETIME(3));
CREATE TABLE c.VARER (Varenr VARCHAR(50) PRIMARY KEY, Varenavn1 VARCHAR(255), Varenavn2 VARCHAR(255),
  Status INT, ArticleType INT, LastEdit DATETIME(3));
CREATE TABLE c.tl_Employee (EmployeeNumber INT PRIMARY KEY, NameID INT, EndDate DATETIME, BirthDate DATETIME,
  Dim2 INT, LastEdit DATETIME(3));
CREATE TABLE c.c_Name (ID INT PRIMARY KEY, Name VARCHAR(255));
CREATE TABLE c.c_Phone (NameLink INT, Phone VARCHAR(50), phonetype INT, standard INT);
CREATE TABLE c.c_Email (NameLink INT, mailadr VARCHAR(255), standard INT);
CREATE TABLE y.Dimensjon (DimType INT, DimTall INT, Navn VARCHAR(255), Ended INT, LastEdit DATETIME(3),
  PRIMARY KEY (DimType, DimTall));
CREATE TABLE y.LN_EmployeeDetails (EmpNo INT PRIMARY KEY, EmpStatus INT);
CREATE TABLE t.Import_TransMain (ID INT AUTO_INCREMENT PRIMARY KEY, ImportAgentRef INT, RegDate DATETIME,
  AdmUserRef INT, ImportExternalID INT, EmployeeRef INT, HourActivityRef INT, Date DATETIME, FromTime DATETIME,
  ToTime DATETIME, Status INT, Dim1 INT, OrderRef INT, Remark VARCHAR(255), Amount DECIMAL(18,2),
  InvoiceAmount DECIMAL(18,2), ArticleRef VARCHAR(50), Dim2 INT, Dim3 INT, Dim4 INT, Dim5 INT);
CREATE TABLE t.Activities (ActivityID INT PRIMARY KEY, ToInvoice SMALLINT);
CREATE TABLE t.SyncSettings (ID INT PRIMARY KEY, Enable INT, SyncTypeRef INT);
CREATE TABLE t.SyncRegisterSettings (ID INT PRIMARY KEY, SyncSettingsRef INT, RegisterRef INT);
CREATE TABLE t.SyncRegisterStatus (SyncRegisterSettingsRef INT PRIMARY KEY, LastCompleted DATETIME);
