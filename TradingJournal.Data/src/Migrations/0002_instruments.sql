-- Tradable instruments, shared by all accounts, with the tick specification P&L is computed from.
-- tick_value_minor is the value of one tick per contract (or share) in minor units of currency.
CREATE TABLE instruments (
    id                       INTEGER PRIMARY KEY,
    symbol                   TEXT    NOT NULL UNIQUE,
    display_name             TEXT,
    asset_class              TEXT    NOT NULL,
    currency                 TEXT    NOT NULL DEFAULT 'USD',
    tick_size                REAL,
    tick_value_minor         INTEGER,
    contract_multiplier      REAL    NOT NULL DEFAULT 1,
    default_commission_minor INTEGER NOT NULL DEFAULT 0,
    archived_at              TEXT,
    created_at               TEXT    NOT NULL
);

INSERT INTO instruments
    (symbol, display_name, asset_class, currency, tick_size, tick_value_minor, contract_multiplier, created_at)
SELECT column1, column2, column3, column4, column5, column6, column7, strftime('%Y-%m-%dT%H:%M:%SZ', 'now')
FROM (VALUES
    ('ES',   'E-mini S&P 500',            'future', 'USD', 0.25,    1250, 50),
    ('MES',  'Micro E-mini S&P 500',      'future', 'USD', 0.25,    125,  5),
    ('NQ',   'E-mini Nasdaq-100',         'future', 'USD', 0.25,    500,  20),
    ('MNQ',  'Micro E-mini Nasdaq-100',   'future', 'USD', 0.25,    50,   2),
    ('YM',   'E-mini Dow',                'future', 'USD', 1.0,     500,  5),
    ('MYM',  'Micro E-mini Dow',          'future', 'USD', 1.0,     50,   0.5),
    ('RTY',  'E-mini Russell 2000',       'future', 'USD', 0.1,     500,  50),
    ('M2K',  'Micro E-mini Russell 2000', 'future', 'USD', 0.1,     50,   5),
    ('CL',   'Crude Oil',                 'future', 'USD', 0.01,    1000, 1000),
    ('MCL',  'Micro Crude Oil',           'future', 'USD', 0.01,    100,  100),
    ('GC',   'Gold',                      'future', 'USD', 0.1,     1000, 100),
    ('MGC',  'Micro Gold',                'future', 'USD', 0.1,     100,  10),
    ('6E',   'Euro FX',                   'future', 'USD', 0.00005, 625,  125000),
    ('FESX', 'Euro Stoxx 50',             'future', 'EUR', 1.0,     1000, 10),
    ('SPY',  'SPDR S&P 500 ETF',          'stock',  'USD', 0.01,    1,    1),
    ('QQQ',  'Invesco QQQ ETF',           'stock',  'USD', 0.01,    1,    1),
    ('AAPL', 'Apple',                     'stock',  'USD', 0.01,    1,    1),
    ('MSFT', 'Microsoft',                 'stock',  'USD', 0.01,    1,    1),
    ('NVDA', 'NVIDIA',                    'stock',  'USD', 0.01,    1,    1),
    ('TSLA', 'Tesla',                     'stock',  'USD', 0.01,    1,    1)
);
