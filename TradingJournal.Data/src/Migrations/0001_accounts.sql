-- Trading accounts. Every trade, setup, tag, rule and import batch belongs to one.
-- A journal always holds at least one account, so the first one is created here as the default.
CREATE TABLE accounts (
    id                     INTEGER PRIMARY KEY,
    name                   TEXT    NOT NULL,
    broker                 TEXT,
    currency               TEXT    NOT NULL DEFAULT 'USD',
    external_id            TEXT,
    starting_balance_minor INTEGER NOT NULL DEFAULT 0,
    is_default             INTEGER NOT NULL DEFAULT 0,
    timezone               TEXT,
    trading_day_start      TEXT,
    archived_at            TEXT,
    created_at             TEXT    NOT NULL
);

INSERT INTO accounts (name, currency, is_default, created_at)
VALUES ('Default', 'USD', 1, strftime('%Y-%m-%dT%H:%M:%SZ', 'now'));
