-- One row per imported file; trades and executions carry its id so an import can be rolled back.
CREATE TABLE import_batches (
    id            INTEGER PRIMARY KEY,
    profile_id    INTEGER REFERENCES import_profiles (id) ON DELETE SET NULL,
    account_id    INTEGER REFERENCES accounts (id),
    file_name     TEXT    NOT NULL,
    file_hash     TEXT,
    imported_at   TEXT    NOT NULL,
    rows_total    INTEGER NOT NULL DEFAULT 0,
    rows_imported INTEGER NOT NULL DEFAULT 0,
    rows_skipped  INTEGER NOT NULL DEFAULT 0,
    status        TEXT    NOT NULL DEFAULT 'ok',
    log           TEXT
);

CREATE INDEX ix_import_batches_account ON import_batches (account_id, file_hash);
