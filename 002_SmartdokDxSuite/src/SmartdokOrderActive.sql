-- The orders marked for Smartdok sync by the order tab (SyncActive 0) and read by the order sync.
CREATE TABLE t..SmartdokOrderActive (
    OrderRef INT NOT NULL PRIMARY KEY,
    SyncActive INT NOT NULL DEFAULT 0,
    SyncDate DATETIME NULL,
    LastEdit DATETIME NULL
);
