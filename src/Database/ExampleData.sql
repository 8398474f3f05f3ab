-- Example accounts and settings, pointing at the local stand-ins. Secrets are AES encrypted with
-- the AESKey of Web.config (16-byte IV first), written as SQLite blob literals.
INSERT INTO [UserAccounts] (UserID, FirstName, Surname, MobileHomePage, MobileMaxRecords, YubiType, YubiSecretKey, YubiTOTPTimeStep, YubiTOTPClockDrift, YubiHOTPUserCounter, YubiHOTPOTPDigits, RADIUSUserName, CultureInfo) VALUES
('yubico.user', 'Yubi', 'Co', 'Home', 50, '0', X'6E1E94C52AF4D014F0BE5BFEE650C86C325958E31F2324F2C5D2FF0AE8A9CA43', 30, 0, 0, 6, NULL, 'en-US'),
('totp.user', 'Time', 'Based', 'Home', 50, '1', X'62C7A8DBE61045AB9B5E94A6EDEAD535EDDAD1E5255C3CF8D6A090C03199E83F443434D948690122FFC8FC5EA0A0142E8CA2AEFF84FD28B566BA56F83B45ACCC', 30, 0, 0, 6, NULL, 'en-US'),
('hotp.user', 'Counter', 'Based', 'Home', 50, '2', X'62C7A8DBE61045AB9B5E94A6EDEAD535EDDAD1E5255C3CF8D6A090C03199E83F443434D948690122FFC8FC5EA0A0142E8CA2AEFF84FD28B566BA56F83B45ACCC', 30, 0, 5, 6, NULL, 'en-US'),
('nosecret.user', 'No', 'Secret', 'Home', 50, '1', NULL, 30, 0, 0, 6, NULL, 'en-US'),
('radius.user', 'Radius', 'User', 'Home', 50, NULL, NULL, 30, 0, 0, 6, 'bob', 'en-US');

INSERT INTO [UserAccountPolicies] (UserID, MobileHomePage, MobileMaxRecords) VALUES ('yubico.user', 'PasswordLists', NULL);

-- The RADIUS secret is 'testing123', that of the localhost client in FreeRADIUS's packaged config
INSERT INTO [SystemSettings] VALUES ('', 3, 20, 'https://idp.example.local/logout', '1', '+vdnAH+CMoh5UkpswreJa3FE4k8=', 'http://127.0.0.1:8489/wsapi/2.0/verify', 5, 10,
'127.0.0.1', 1812, X'F2CF13B0EC32B1223B7B29A6462C0998BD28A4376EA1B4436DBB62E08408F9EF', 2, 5, 5, 64, 'security@example.local');
