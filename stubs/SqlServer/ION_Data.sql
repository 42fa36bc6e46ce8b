-- Stand-in schema of the host's ION_Data database: only the tables and columns that the project's SQL names.
CREATE TABLE source (ID INTEGER PRIMARY KEY, name NVARCHAR(128));
CREATE TABLE quantity (ID INTEGER PRIMARY KEY, name NVARCHAR(128));
CREATE TABLE defaultlabelquantity (label NVARCHAR(128), PhaseLabelTypeID INTEGER, quantityID INTEGER);
CREATE TABLE datalogstamp (ID INTEGER PRIMARY KEY, sourceID INTEGER);
CREATE TABLE datalog (datalogstampID INTEGER, quantityID INTEGER);
CREATE TABLE recorder (ID INTEGER PRIMARY KEY, sourceID INTEGER);
CREATE TABLE recorderstate (recorderID INTEGER);
CREATE TABLE channel (recorderID INTEGER);
