-- Trades. direction is 'long' or 'short', status 'open' or 'closed'; times are UTC text, money is
-- in minor units of the account's currency. Rows that hang off a trade are removed with it.
CREATE TABLE trades (
    id                INTEGER PRIMARY KEY,
    account_id        INTEGER NOT NULL REFERENCES accounts (id),
    instrument_id     INTEGER NOT NULL REFERENCES instruments (id),
    setup_id          INTEGER REFERENCES setups (id),
    direction         TEXT    NOT NULL,
    status            TEXT    NOT NULL,
    opened_at         TEXT    NOT NULL,
    closed_at         TEXT,
    trading_day       TEXT    NOT NULL,
    entry_hour        INTEGER NOT NULL,
    weekday           INTEGER NOT NULL,
    quantity          REAL    NOT NULL,
    avg_entry_price   REAL    NOT NULL,
    avg_exit_price    REAL,
    stop_loss_price   REAL,
    take_profit_price REAL,
    gross_pnl_minor   INTEGER,
    commission_minor  INTEGER NOT NULL DEFAULT 0,
    swap_minor        INTEGER NOT NULL DEFAULT 0,
    net_pnl_minor     INTEGER,
    r_multiple        REAL,
    duration_seconds  INTEGER,
    notes             TEXT,
    source            TEXT    NOT NULL DEFAULT 'manual',
    import_batch_id   INTEGER REFERENCES import_batches (id),
    created_at        TEXT    NOT NULL,
    updated_at        TEXT    NOT NULL
);

CREATE INDEX ix_trades_account ON trades (account_id, opened_at);
CREATE INDEX ix_trades_import_batch ON trades (import_batch_id);
