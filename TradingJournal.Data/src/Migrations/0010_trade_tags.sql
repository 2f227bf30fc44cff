-- Tags set by hand on a trade.
CREATE TABLE trade_tags (
    trade_id INTEGER NOT NULL REFERENCES trades (id) ON DELETE CASCADE,
    tag_id   INTEGER NOT NULL REFERENCES tags (id),
    PRIMARY KEY (trade_id, tag_id)
);

CREATE INDEX ix_trade_tags_tag ON trade_tags (tag_id);
