-- The NOM tables that the translator's look-ups read (a stand-in for the product's NOM database).
CREATE TABLE Gate (ID INTEGER PRIMARY KEY, address TEXT);
CREATE TABLE Port (ID INTEGER PRIMARY KEY, Name TEXT NOT NULL, GateID INTEGER);
CREATE TABLE DeviceType (ID SMALLINT PRIMARY KEY, Type TEXT, TreeFile TEXT, MapFile TEXT);
CREATE TABLE Device (Name TEXT NOT NULL, Address TEXT, DeviceTypeID SMALLINT, PortID INTEGER);
