-- The checklist of a strategy; required items decide whether a trade's checklist is complete.
CREATE TABLE checklist_items (
    id          INTEGER PRIMARY KEY,
    setup_id    INTEGER NOT NULL REFERENCES setups (id),
    text        TEXT    NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_required INTEGER NOT NULL DEFAULT 0,
    archived_at TEXT,
    created_at  TEXT    NOT NULL
);

CREATE INDEX ix_checklist_items_setup ON checklist_items (setup_id);
