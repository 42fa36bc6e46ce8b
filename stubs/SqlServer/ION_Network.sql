-- Stand-in schema of the host's ION_Network database: only the tables and columns that the project's SQL names.
CREATE TABLE DeviceType (
    ID INTEGER PRIMARY KEY,
    Type NVARCHAR(64),
    DisplayName NVARCHAR(128),
    TreeFile NVARCHAR(260),
    MapFile NVARCHAR(260),
    EthernetSupport INTEGER,
    TranslatorId INTEGER,
    UnsolicitedTickPeriod_ms INTEGER,
    SerialEntityClassID INTEGER,
    EthernetEntityClassID INTEGER
);
CREATE TABLE Device (ID INTEGER PRIMARY KEY, Name NVARCHAR(128), DeviceTypeID INTEGER, EntityClassID INTEGER);
CREATE TABLE SRC_Source (SourceID INTEGER PRIMARY KEY, Name NVARCHAR(128));
CREATE TABLE IAS_MeasurementAddress (SourceID INTEGER);
