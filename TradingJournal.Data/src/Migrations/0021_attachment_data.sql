-- Screenshots move into the journal: the image and its thumbnail, one row per attachment.
-- The files still named by attachments.relative_path are copied in by the attachment backfill,
-- which runs at this version, before the next migration drops that column.
CREATE TABLE attachment_data (
    attachment_id INTEGER PRIMARY KEY REFERENCES attachments (id) ON DELETE CASCADE,
    image         BLOB    NOT NULL,
    thumbnail     BLOB    NOT NULL
);
