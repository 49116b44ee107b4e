-- The rows the example uses, on top of db/raldator.sql:  mysql raldator < example/seed.sql
-- (sample values made up for the example, not Royal Mail's data; safe to run again).

-- Organisation 2: checks addresses and blocks invalid ones, and rejects letters with another address on a later page
-- (OrganisationFlags 0x183 = CheckInvalidAddress 0x1 | BlockInvalidAddress 0x2 | CheckOtherAddresses 0x80 | BlockOtherAddresses 0x100).
REPLACE INTO Organisations (OrganisationID, OrganisationName, Active, Address1, TownCity, PostCode, OrganisationFlags, OptionsID, MaxUsers)
	VALUES (2, 'Example Ltd', 1, '1 Example Street', 'Taunton', 'TA1 1AA', 387, 1, 5);

-- Envelope 1, the envelope the library reads a letter's address window from when the letter has no template.
-- Window (millimetres from the page's top left): x 20, y 45, width 90, height 40; the address is stamped 6 mm in from its corner.
INSERT INTO Envelopes (EnvelopeID, OrganisationID, EnvelopeName, MaxSheets, Active, EnvelopeFlags, Box_X, Box_Y, Box_W, Box_H,
	Addr_X, Addr_Y, UID_X, UID_Y, SSC_X, SSC_Y, CBC_X, CBC_Y, MM_X, MM_Y)
	VALUES (1, 1, 'DL', 8, 1, 8, 20, 45, 90, 40, 6, 6, 60, 20, 60, 6, 20, 30, 0, 0)
	ON DUPLICATE KEY UPDATE Box_X = VALUES(Box_X), Box_Y = VALUES(Box_Y), Box_W = VALUES(Box_W), Box_H = VALUES(Box_H),
		Addr_X = VALUES(Addr_X), Addr_Y = VALUES(Addr_Y), SSC_X = VALUES(SSC_X), SSC_Y = VALUES(SSC_Y);

-- Mailsort sortation scheme codes (SSC) for the example's postcodes: by outward code and sector, and by post town.
REPLACE INTO SSCPostcodes (out_code, sector, SSC, Zone) VALUES
	('TA1', '', 'TAUN', 'D'),
	('TA1', '1', 'TAUN', 'D'),
	('BS1', '', 'BRIS', 'A');
REPLACE INTO SSCPostTowns (town, SSC) VALUES
	('TAUNTON', 'TAUN'),
	('BRISTOL', 'BRIS');
