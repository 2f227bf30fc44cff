-- How a broker's CSV export is read. column_map is a JSON object from journal field to CSV column
-- name (or index), plus underscore options (_status_keep, _strip_expiry, _tv_symbol).
-- The built-in profiles cannot be changed or deleted; their names are the keys of the export guides.
CREATE TABLE import_profiles (
    id                INTEGER PRIMARY KEY,
    name              TEXT    NOT NULL,
    algorithm         TEXT    NOT NULL DEFAULT 'fifo',
    delimiter         TEXT    NOT NULL DEFAULT ',',
    encoding          TEXT    NOT NULL DEFAULT 'utf-8',
    has_header        INTEGER NOT NULL DEFAULT 1,
    skip_rows         INTEGER NOT NULL DEFAULT 0,
    date_format       TEXT,
    decimal_separator TEXT    NOT NULL DEFAULT '.',
    source_timezone   TEXT,
    column_map        TEXT    NOT NULL DEFAULT '{}',
    is_builtin        INTEGER NOT NULL DEFAULT 0,
    created_at        TEXT    NOT NULL
);

-- A Flex Query of trades at execution level, in IBKR's default date/time layout (yyyyMMdd;HHmmss).
-- Futures symbols come with their expiry (ESZ4) and are reduced to the root (ES).
INSERT INTO import_profiles
    (name, algorithm, delimiter, encoding, has_header, skip_rows, date_format, decimal_separator,
     source_timezone, column_map, is_builtin, created_at)
VALUES (
    'IBKR Flex Query (Execution)', 'fifo', ',', 'utf-8', 1, 0, 'yyyyMMdd;HHmmss', '.', NULL,
    '{"account":"ClientAccountID","currency":"CurrencyPrimary","symbol":"Symbol","datetime":"DateTime","side":"Buy/Sell","quantity":"Quantity","price":"TradePrice","commission":"IBCommission","external_id":"IBExecID","status":"LevelOfDetail","_status_keep":"EXECUTION","_strip_expiry":true}',
    1, strftime('%Y-%m-%dT%H:%M:%SZ', 'now'));

-- The order history of the trading panel: only filled orders are executions, and symbols carry the
-- exchange prefix and continuous-contract marker (CME_MINI:ES1!).
INSERT INTO import_profiles
    (name, algorithm, delimiter, encoding, has_header, skip_rows, date_format, decimal_separator,
     source_timezone, column_map, is_builtin, created_at)
VALUES (
    'TradingView (Order History)', 'fifo', ',', 'utf-8', 1, 0, 'yyyy-MM-dd HH:mm:ss', '.', NULL,
    '{"symbol":"Symbol","side":"Side","quantity":"Qty","price":"Fill Price","datetime":"Closing Time","commission":"Commission","external_id":"Order ID","status":"Status","_status_keep":"Filled","_tv_symbol":true}',
    1, strftime('%Y-%m-%dT%H:%M:%SZ', 'now'));
