-- Whether each checklist item was met on a trade, with the item's text as it read then.
CREATE TABLE trade_checklist_results (
    trade_id           INTEGER NOT NULL REFERENCES trades (id) ON DELETE CASCADE,
    checklist_item_id  INTEGER NOT NULL REFERENCES checklist_items (id),
    is_met             INTEGER NOT NULL,
    item_text_snapshot TEXT    NOT NULL,
    PRIMARY KEY (trade_id, checklist_item_id)
);
