-- Single fills. side is 'buy' or 'sell'; role is 'entry', 'scale_in', 'scale_out' or 'exit'.
-- external_id is the broker's execution id, used to skip fills already imported.
CREATE TABLE executions (
    id               INTEGER PRIMARY KEY,
    trade_id         INTEGER REFERENCES trades (id) ON DELETE CASCADE,
    account_id       INTEGER NOT NULL REFERENCES accounts (id),
    instrument_id    INTEGER NOT NULL REFERENCES instruments (id),
    side             TEXT    NOT NULL,
    role             TEXT,
    quantity         REAL    NOT NULL,
    price            REAL    NOT NULL,
    executed_at      TEXT    NOT NULL,
    commission_minor INTEGER NOT NULL DEFAULT 0,
    external_id      TEXT,
    import_batch_id  INTEGER REFERENCES import_batches (id),
    created_at       TEXT    NOT NULL
);

CREATE INDEX ix_executions_trade ON executions (trade_id);
CREATE INDEX ix_executions_external_id ON executions (account_id, external_id);
