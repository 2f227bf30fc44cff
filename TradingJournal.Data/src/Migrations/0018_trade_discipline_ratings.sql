-- The trader's own discipline score for a phase of a trade, with an optional comment.
CREATE TABLE trade_discipline_ratings (
    trade_id INTEGER NOT NULL REFERENCES trades (id) ON DELETE CASCADE,
    phase    TEXT    NOT NULL,
    score    INTEGER NOT NULL,
    comment  TEXT,
    PRIMARY KEY (trade_id, phase)
);
