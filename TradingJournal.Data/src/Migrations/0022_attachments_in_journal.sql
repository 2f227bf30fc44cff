-- Every screenshot is in attachment_data now, so the file path goes.
ALTER TABLE attachments DROP COLUMN relative_path;
