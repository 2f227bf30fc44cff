-- The insight checks, journal-wide, each switched on or off in Settings. rule_type is the insight
-- type's snake_case code and params its thresholds as JSON (win-rate deltas in percentage points,
-- shares and rates as fractions).
CREATE TABLE insight_rules (
    id         INTEGER PRIMARY KEY,
    rule_type  TEXT    NOT NULL,
    name       TEXT    NOT NULL,
    params     TEXT    NOT NULL DEFAULT '{}',
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT    NOT NULL
);

INSERT INTO insight_rules (rule_type, name, params, created_at)
SELECT column1, column2, column3, strftime('%Y-%m-%dT%H:%M:%SZ', 'now')
FROM (VALUES
    ('costliest_pattern', 'Costliest pattern',
     '{"minSampleSize":5,"minWinRateDeltaPp":10}'),
    ('discipline_gap', 'Discipline gap',
     '{"minSampleSize":5,"minPnlImpactShare":0.2}'),
    ('profit_concentration', 'Profit concentration',
     '{"minSampleSize":5,"minShareOfGrossProfit":0.4}'),
    ('current_streak', 'Current streak',
     '{"minSampleSize":5,"minStreakLength":4}'),
    ('session_hours_check', 'Session hours check',
     '{"minSampleSize":5,"minWinRateDeltaPp":10}'),
    ('recent_trend', 'Recent trend',
     '{"minSampleSize":20,"recentTradeCount":10,"minWinRateDeltaPp":15}'),
    ('checklist_gap', 'Checklist gap',
     '{"minSampleSizePerGroup":5,"minWinRateDeltaPp":10,"maxNoEffectDeltaPp":5,"minAdherenceShare":0.8,"maxCards":2,"minHabitSampleSize":10,"minHabitWinRate":0.6}'),
    ('time_of_day', 'Time of day',
     '{"minPeriodSampleSize":20,"minCellSampleSize":5,"minCellSpreadPp":20,"minFallbackSampleSize":5,"minFallbackSpreadPp":15,"minGroupsPerRung":2}')
);
