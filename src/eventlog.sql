CREATE TABLE IF NOT EXISTS EventLogEntry (
	ServerName VARCHAR(255),
	ActionName VARCHAR(255),
	LogName VARCHAR(32),
	EntryType VARCHAR(32),
	Source VARCHAR(255),
	EventID BIGINT,
	TimeWritten DATETIME,
	Message TEXT
);
