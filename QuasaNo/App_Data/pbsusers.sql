-- Schema of the user database pbsusers.mdb (SQLite DDL with Access type names).
CREATE TABLE Users (
  UID INTEGER PRIMARY KEY,
  Username TEXT COLLATE NOCASE,
  Password TEXT COLLATE NOCASE,
  DataPath TEXT COLLATE NOCASE,
  InternalServerIP TEXT COLLATE NOCASE,
  ExternalServerIP TEXT COLLATE NOCASE,
  StandbyInternalServerIP TEXT COLLATE NOCASE,
  StandbyExternalServerIP TEXT COLLATE NOCASE,
  Beta YESNO DEFAULT 0,
  Dev YESNO DEFAULT 0
);
