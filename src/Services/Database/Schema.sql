CREATE TABLE IF NOT EXISTS Devices (
  DeviceId TEXT PRIMARY KEY,
  Hostname TEXT NOT NULL,
  SerialNumber TEXT,
  MachineGuid TEXT,
  DisplayName TEXT,
  Location TEXT,
  FirstSeenUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Collections (
  CollectionId TEXT PRIMARY KEY,
  DeviceId TEXT NOT NULL REFERENCES Devices(DeviceId),
  CollectedAtUtc TEXT NOT NULL,
  ToolVersion TEXT,
  CollectedItemCount INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Software (
  CollectionId TEXT NOT NULL REFERENCES Collections(CollectionId),
  Name TEXT NOT NULL,
  Version TEXT,
  Publisher TEXT,
  InstallLocation TEXT,
  InstallVerified INTEGER
);

CREATE TABLE IF NOT EXISTS Hardware (
  CollectionId TEXT NOT NULL REFERENCES Collections(CollectionId),
  CPU TEXT,
  RAM TEXT,
  Disk TEXT,
  OSVersion TEXT,
  Manufacturer TEXT,
  ModelNumber TEXT,
  ModelName TEXT,
  DeviceType TEXT
);

CREATE TABLE IF NOT EXISTS WindowsUpdates (
  CollectionId TEXT NOT NULL REFERENCES Collections(CollectionId),
  HotFixId TEXT,
  InstalledOn TEXT
);

CREATE INDEX IF NOT EXISTS IX_Collections_DeviceId ON Collections(DeviceId);
CREATE INDEX IF NOT EXISTS IX_Software_CollectionId ON Software(CollectionId);
CREATE INDEX IF NOT EXISTS IX_Hardware_CollectionId ON Hardware(CollectionId);
CREATE INDEX IF NOT EXISTS IX_WindowsUpdates_CollectionId ON WindowsUpdates(CollectionId);

CREATE TABLE IF NOT EXISTS CpeDictionary (
  CpeNameId TEXT PRIMARY KEY,
  Cpe23Uri TEXT NOT NULL,
  Vendor TEXT,
  Product TEXT,
  Version TEXT,
  Title TEXT,
  TitleJa TEXT,
  LastModifiedUtc TEXT,
  ImportedAtUtc TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_CpeDictionary_Cpe23Uri ON CpeDictionary(Cpe23Uri);
CREATE INDEX IF NOT EXISTS IX_CpeDictionary_VendorProduct ON CpeDictionary(Vendor, Product);

CREATE TABLE IF NOT EXISTS CveRecords (
  CveId TEXT PRIMARY KEY,
  SourceIdentifier TEXT,
  PublishedUtc TEXT,
  LastModifiedUtc TEXT,
  VulnerabilityStatus TEXT,
  Description TEXT,
  CvssV31BaseScore REAL,
  CvssV31BaseSeverity TEXT,
  CvssV30BaseScore REAL,
  CvssV30BaseSeverity TEXT,
  CvssV2BaseScore REAL,
  CvssV2Severity TEXT,
  ImportedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CveCpeMatches (
  CveId TEXT NOT NULL REFERENCES CveRecords(CveId),
  Cpe23Uri TEXT NOT NULL,
  Vulnerable INTEGER NOT NULL,
  VersionStartIncluding TEXT,
  VersionStartExcluding TEXT,
  VersionEndIncluding TEXT,
  VersionEndExcluding TEXT,
  ImportedAtUtc TEXT
);

CREATE INDEX IF NOT EXISTS IX_CveCpeMatches_CveId ON CveCpeMatches(CveId);
CREATE INDEX IF NOT EXISTS IX_CveCpeMatches_Cpe23Uri ON CveCpeMatches(Cpe23Uri);

CREATE TABLE IF NOT EXISTS PublisherVendorMappings (
  Publisher TEXT PRIMARY KEY,
  CpeVendor TEXT NOT NULL,
  Source TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SoftwareCpeMatchDenials (
  Publisher TEXT NOT NULL,
  CpeVendor TEXT NOT NULL,
  DeniedAtUtc TEXT NOT NULL,
  PRIMARY KEY (Publisher, CpeVendor)
);

CREATE TABLE IF NOT EXISTS SoftwareManualCpeMappings (
  SoftwareName TEXT NOT NULL,
  SoftwareVersion TEXT NOT NULL,
  Publisher TEXT NOT NULL,
  CpeVendor TEXT NOT NULL,
  CpeProduct TEXT NOT NULL,
  CpeVersion TEXT NOT NULL DEFAULT '',
  CreatedAtUtc TEXT NOT NULL,
  UpdatedAtUtc TEXT NOT NULL,
  PRIMARY KEY (SoftwareName, SoftwareVersion, Publisher)
);

CREATE TABLE IF NOT EXISTS SoftwareAutoVendorProductMappings (
  SoftwareName TEXT NOT NULL,
  SoftwareVersion TEXT NOT NULL,
  Publisher TEXT NOT NULL,
  CpeVendor TEXT NOT NULL,
  CpeProduct TEXT NOT NULL,
  UpdatedAtUtc TEXT NOT NULL,
  PRIMARY KEY (SoftwareName, SoftwareVersion, Publisher)
);

CREATE TABLE IF NOT EXISTS SoftwareCpeMatchRuns (
  RunId TEXT PRIMARY KEY,
  DeviceId TEXT NOT NULL REFERENCES Devices(DeviceId),
  MatchedAtUtc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SoftwareCpeMatches (
  RunId TEXT NOT NULL REFERENCES SoftwareCpeMatchRuns(RunId),
  SoftwareName TEXT NOT NULL,
  SoftwareVersion TEXT,
  Publisher TEXT,
  Cpe23Uri TEXT NOT NULL,
  CveCount INTEGER NOT NULL,
  MatchScore INTEGER NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_SoftwareCpeMatches_RunId ON SoftwareCpeMatches(RunId);

CREATE TABLE IF NOT EXISTS SoftwareCpeUnmatchedReasons (
  RunId TEXT NOT NULL REFERENCES SoftwareCpeMatchRuns(RunId),
  SoftwareName TEXT NOT NULL,
  SoftwareVersion TEXT,
  Publisher TEXT,
  ReasonCode TEXT NOT NULL,
  ReasonDetail TEXT,
  CandidateCount INTEGER NOT NULL DEFAULT 0,
  CoreTokenCandidateCount INTEGER NOT NULL DEFAULT 0,
  VersionMismatchCandidateCount INTEGER NOT NULL DEFAULT 0,
  WildcardVersionCandidateCount INTEGER NOT NULL DEFAULT 0,
  TopCandidateCpe23Uri TEXT,
  TopCandidateVersion TEXT,
  TopCandidateScore INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS IX_SoftwareCpeUnmatchedReasons_RunId ON SoftwareCpeUnmatchedReasons(RunId);
