-- Adds the comparison key of each tag name (spaces and punctuation dropped, lower-cased), filled
-- here for the tags already stored with the reduction the runner checks for clashes beforehand.
ALTER TABLE tags ADD COLUMN normalized_name TEXT;

UPDATE tags
SET normalized_name =
    LOWER(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
    REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
    REPLACE(REPLACE(REPLACE(REPLACE(
        name,
        ' ', ''), '.', ''), '-', ''), '_', ''), '/', ''), ',', ''),
        '(', ''), ')', ''), '[', ''), ']', ''), '{', ''), '}', ''),
        '!', ''), '?', ''), ':', ''), ';', ''), char(39), ''), '"', ''),
        '+', ''), '=', ''));

CREATE INDEX ix_tags_normalized_name ON tags (account_id, tag_group_id, normalized_name);
