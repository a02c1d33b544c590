-- Schema of the three tables the actor manager reads from ND_GAME_0, with example rows.
CREATE TABLE ND_V01_Charac (
    unique_id   INTEGER PRIMARY KEY,
    user_id     TEXT NOT NULL,
    chr_name    TEXT NOT NULL,
    chr_nic     TEXT,
    party       INTEGER,
    class       INTEGER,
    class_grade INTEGER,
    sex         INTEGER,
    delete_flag INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE ND_V01_CurBasicInfo (
    unique_id INTEGER PRIMARY KEY,
    zone      INTEGER,
    x         REAL,
    z         REAL
);
CREATE TABLE ND_V01_CharacState (
    unique_id   INTEGER PRIMARY KEY,
    inner_level INTEGER
);
INSERT INTO ND_V01_Charac VALUES
    (1, 'bot',  'bot2',   'Kiem Khach', 1, 1, 0, 0, 0),
    (2, 'bot3', 'bot3',   'Dao Khach',  3, 2, 1, 1, 0),
    (3, 'bot',  'bot2alt','Phu Tho',    2, 1, 0, 0, 0),
    (4, 'away', 'away1',  NULL,         4, 3, 0, 0, 0),
    (5, 'gone', 'gone1',  'Da Xoa',     0, 1, 0, 0, 1);
INSERT INTO ND_V01_CurBasicInfo VALUES
    (1, 19, 100.123, 100.5),
    (2, 1, 40, 40),
    (3, 19, 90, 95),
    (4, 7, 10, 10);
INSERT INTO ND_V01_CharacState VALUES
    (1, 10),
    (2, 12),
    (3, 9);
