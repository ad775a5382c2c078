-- Sample NOM rows: one site, one device type and one device with an address-space prefix.
INSERT INTO Gate (ID, address) VALUES (1, 'opcda://localhost/SampleServer');
INSERT INTO Port (ID, Name, GateID) VALUES (1, 'SampleSite', 1);
INSERT INTO DeviceType (ID, Type, TreeFile, MapFile) VALUES (1, 'SampleMeterType', 'SampleMeter.tree', 'SampleMeter.xml');
INSERT INTO Device (Name, Address, DeviceTypeID, PortID) VALUES ('Meter1', 'Meter1.', 1, 1);
