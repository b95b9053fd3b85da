-- Stand-in for the host framework's configuration database: only the tables and columns that the
-- adapter, the GSF stand-in and the example host read or write.
CREATE TABLE Device(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL UNIQUE
);

CREATE TABLE Measurement(
    SignalID TEXT PRIMARY KEY,
    DeviceID INTEGER NULL REFERENCES Device(ID),
    PointTag TEXT NOT NULL UNIQUE,
    AlternateTag TEXT NULL,
    SignalReference TEXT NULL,
    SignalType TEXT NULL,
    Description TEXT NULL,
    Historian TEXT NULL
);

CREATE TABLE CustomActionAdapter(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AdapterName TEXT NOT NULL UNIQUE,
    ConnectionString TEXT NOT NULL
);
