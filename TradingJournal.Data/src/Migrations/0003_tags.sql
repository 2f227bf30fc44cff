-- Tag groups (a fixed catalogue) and each account's tags. merged_into_id points at the tag this
-- one was merged into; links to the merged tag are resolved to it when read.
CREATE TABLE tag_groups (
    id         INTEGER PRIMARY KEY,
    code       TEXT    NOT NULL UNIQUE,
    name       TEXT    NOT NULL,
    sort_order INTEGER NOT NULL
);

INSERT INTO tag_groups (id, code, name, sort_order) VALUES
    (1, 'pattern', 'Pattern', 1),
    (2, 'mistake', 'Mistake', 2),
    (3, 'market',  'Market',  3),
    (4, 'emotion', 'Emotion', 4);

CREATE TABLE tags (
    id             INTEGER PRIMARY KEY,
    account_id     INTEGER NOT NULL REFERENCES accounts (id),
    tag_group_id   INTEGER NOT NULL REFERENCES tag_groups (id),
    name           TEXT    NOT NULL,
    color          TEXT,
    description    TEXT,
    merged_into_id INTEGER REFERENCES tags (id),
    archived_at    TEXT,
    created_at     TEXT    NOT NULL
);

CREATE INDEX ix_tags_account ON tags (account_id, tag_group_id);
