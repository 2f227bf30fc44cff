-- What a tag rule found on a trade, one row per trade and rule; detail is the finding as JSON.
-- A dismissed result keeps its row with dismissed_at set.
CREATE TABLE auto_tag_results (
    id           INTEGER PRIMARY KEY,
    trade_id     INTEGER NOT NULL REFERENCES trades (id) ON DELETE CASCADE,
    tag_rule_id  INTEGER NOT NULL REFERENCES tag_rules (id) ON DELETE CASCADE,
    detected_at  TEXT    NOT NULL,
    detail       TEXT    NOT NULL,
    dismissed_at TEXT,
    UNIQUE (trade_id, tag_rule_id)
);

CREATE INDEX ix_auto_tag_results_rule ON auto_tag_results (tag_rule_id);
