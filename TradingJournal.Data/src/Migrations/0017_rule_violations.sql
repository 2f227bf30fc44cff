-- A discipline rule broken by a trade, one row per trade and rule; detail is the breach as JSON.
-- A dismissed violation keeps its row with dismissed_at set.
CREATE TABLE rule_violations (
    id           INTEGER PRIMARY KEY,
    trade_id     INTEGER NOT NULL REFERENCES trades (id) ON DELETE CASCADE,
    rule_id      INTEGER NOT NULL REFERENCES discipline_rules (id) ON DELETE CASCADE,
    detected_at  TEXT    NOT NULL,
    detail       TEXT    NOT NULL,
    dismissed_at TEXT,
    UNIQUE (trade_id, rule_id)
);

CREATE INDEX ix_rule_violations_rule ON rule_violations (rule_id);
