-- Each account's discipline rules. rule_type is the integer value of the rule type (0 maximum
-- position size ... 6 size-up after losses), params the rule's parameters as JSON.
CREATE TABLE discipline_rules (
    id         INTEGER PRIMARY KEY,
    account_id INTEGER NOT NULL REFERENCES accounts (id),
    rule_type  INTEGER NOT NULL,
    name       TEXT    NOT NULL,
    params     TEXT    NOT NULL DEFAULT '{}',
    severity   TEXT    NOT NULL DEFAULT 'warning',
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT    NOT NULL
);

CREATE INDEX ix_discipline_rules_account ON discipline_rules (account_id);
