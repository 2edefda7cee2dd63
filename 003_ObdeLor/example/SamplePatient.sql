-- One patient in the host's list for the README's sample session (EnterPatient|RESTING|0|U0001), with
-- the recording time StartAcquisition reads.
INSERT INTO HolterPatientList (UniqueID, HISID, FullName, Sex, ScanDateTime) VALUES ('U0001', 'H0001', 'Doe^John', 'M', '2024-03-05 09:15:00')
-- The worklist walk-through's two recordings, in Resting12LeadECG and in HolterPatientList (where the
-- audit trail reads the patient).
INSERT INTO Resting12LeadECG (UniqueID, FullName, ScanDateTime) VALUES ('R0001', 'DOE^JOHN', '2024-03-05 08:35:00'), ('R0002', 'ROE^JANE', '2024-03-05 10:05:00')
INSERT INTO HolterPatientList (UniqueID, FullName) VALUES ('R0001', 'DOE^JOHN'), ('R0002', 'ROE^JANE')
