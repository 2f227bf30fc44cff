-- Screenshots of a trade. role is 'context', 'entry', 'management' or 'exit'. In this version the
-- image is a file under attachments/ beside the journal, named by relative_path.
CREATE TABLE attachments (
    id            INTEGER PRIMARY KEY,
    trade_id      INTEGER NOT NULL REFERENCES trades (id) ON DELETE CASCADE,
    role          TEXT    NOT NULL,
    original_name TEXT,
    relative_path TEXT    NOT NULL,
    file_hash     TEXT,
    byte_size     INTEGER,
    width         INTEGER,
    height        INTEGER,
    caption       TEXT,
    sort_order    INTEGER NOT NULL DEFAULT 0,
    created_at    TEXT    NOT NULL
);

CREATE INDEX ix_attachments_trade ON attachments (trade_id);
