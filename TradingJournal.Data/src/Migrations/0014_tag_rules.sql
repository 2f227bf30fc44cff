-- Rules that tag trades automatically. rule_type is the rule's snake_case code, params its JSON.
-- Accounts created later get these through AccountSeeder; the accounts already here (the default
-- one) get the same five tags and disabled rules now.
CREATE TABLE tag_rules (
    id          INTEGER PRIMARY KEY,
    account_id  INTEGER NOT NULL REFERENCES accounts (id),
    rule_type   TEXT    NOT NULL,
    tag_id      INTEGER NOT NULL REFERENCES tags (id),
    name        TEXT    NOT NULL,
    params      TEXT    NOT NULL DEFAULT '{}',
    is_enabled  INTEGER NOT NULL DEFAULT 1,
    archived_at TEXT,
    created_at  TEXT    NOT NULL
);

CREATE INDEX ix_tag_rules_account ON tag_rules (account_id);
CREATE INDEX ix_tag_rules_tag ON tag_rules (tag_id);

CREATE TEMP TABLE seed_rules (rule_type TEXT, group_code TEXT, name TEXT, normalized_name TEXT, description TEXT, params TEXT);

INSERT INTO seed_rules VALUES
    ('no_stop_loss', 'mistake', 'No Stop-Loss', 'nostoploss',
     'Closed trade had no stop-loss price recorded.', '{}'),
    ('oversized_vs_median', 'mistake', 'Oversized', 'oversized',
     'Quantity exceeded the trailing median by the configured factor.', '{"factor":2.0,"lookbackTrades":50}'),
    ('revenge_reentry', 'mistake', 'Revenge Trade', 'revengetrade',
     'Entered shortly after a losing trade closed.', '{"minutesAfterLoss":15}'),
    ('size_up_after_losses', 'mistake', 'Size-Up After Losses', 'sizeupafterlosses',
     'Quantity increased after a run of consecutive losses.', '{"consecutiveLosses":2}'),
    ('outside_typical_hours', 'market', 'Outside Trading Hours', 'outsidetradinghours',
     'Entered outside the configured trading-hours window.', '{"from":"09:30:00","to":"16:00:00","timeZoneId":"America/New_York"}');

INSERT INTO tags (account_id, tag_group_id, name, normalized_name, description, created_at)
SELECT a.id, g.id, s.name, s.normalized_name, s.description, strftime('%Y-%m-%dT%H:%M:%SZ', 'now')
FROM accounts a
CROSS JOIN seed_rules s
JOIN tag_groups g ON g.code = s.group_code
ORDER BY a.id, s.rowid;

INSERT INTO tag_rules (account_id, rule_type, tag_id, name, params, is_enabled, created_at)
SELECT a.id, s.rule_type, t.id, s.name, s.params, 0, strftime('%Y-%m-%dT%H:%M:%SZ', 'now')
FROM accounts a
CROSS JOIN seed_rules s
JOIN tag_groups g ON g.code = s.group_code
JOIN tags t ON t.account_id = a.id AND t.tag_group_id = g.id AND t.name = s.name
ORDER BY a.id, s.rowid;

DROP TABLE seed_rules;
