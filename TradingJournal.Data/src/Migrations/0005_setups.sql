-- Each account's strategies (setups). Archived ones stay for their statistics.
CREATE TABLE setups (
    id          INTEGER PRIMARY KEY,
    account_id  INTEGER NOT NULL REFERENCES accounts (id),
    name        TEXT    NOT NULL,
    description TEXT,
    archived_at TEXT,
    created_at  TEXT    NOT NULL
);

CREATE INDEX ix_setups_account ON setups (account_id);
