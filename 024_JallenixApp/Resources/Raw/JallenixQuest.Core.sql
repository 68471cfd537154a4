-- JallenixQuest.Core.db: the language-independent lookup tables.
-- The app opens JallenixQuest.Content.ja.db as main and ATTACHes this file, so the content
-- tables join these by Id without a schema prefix. The ids are fixed here: the content file
-- stores them (it is built with this file attached and looks them up by Code).
-- Bump ContentVersion whenever the content changes; the installed copy is replaced when it differs.
PRAGMA user_version = 1;

CREATE TABLE DatabaseMetadata (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE WritingSystem (
    Id   INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL
);

CREATE TABLE ContentItemType (
    Id   INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE
);

CREATE TABLE ReadingType (
    Id   INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL
);

-- How a reading type is shown in one display language; at most one row per type and language.
CREATE TABLE ReadingTypePresentation (
    ReadingTypeId       INTEGER NOT NULL REFERENCES ReadingType(Id),
    LanguageCode        TEXT NOT NULL,
    Label               TEXT NOT NULL,
    SortOrder           INTEGER NOT NULL,
    IsCollapsible       INTEGER NOT NULL CHECK (IsCollapsible IN (0, 1)),
    IsInitiallyExpanded INTEGER NOT NULL CHECK (IsInitiallyExpanded IN (0, 1)),
    PRIMARY KEY (ReadingTypeId, LanguageCode)
);

CREATE TABLE AssetRole (
    Id   INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE
);

-- Codes follow JMdict's entity names; a NULL Name is shown by its Code.
CREATE TABLE PartOfSpeech (
    Id   INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE,
    Name TEXT NULL
);

-- Sense tags (JMdict misc codes). Senses tagged 'X' or 'vulg' are never offered as distractors.
CREATE TABLE Tag (
    Id   INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE
);

INSERT INTO DatabaseMetadata (Key, Value) VALUES
    ('ContentVersion', '2026.12.14.1'),
    ('CreatedUtc', '2026-12-14T00:00:00Z');

-- 'japanese' is mixed kanji/kana text (phrases), the code the subtitle import gives user phrases.
INSERT INTO WritingSystem (Id, Code, Name) VALUES
    (1, 'kanji', 'Kanji'),
    (2, 'hiragana', 'Hiragana'),
    (3, 'katakana', 'Katakana'),
    (4, 'latin', 'Latin (romaji)'),
    (5, 'japanese', 'Japanese');

-- 'component' items are the building blocks in GraphemeComponent; they are never practised.
INSERT INTO ContentItemType (Id, Code) VALUES
    (1, 'grapheme'),
    (2, 'lexeme'),
    (3, 'phrase'),
    (4, 'component');

INSERT INTO ReadingType (Id, Code, Name) VALUES
    (1, 'on', 'On''yomi'),
    (2, 'kun', 'Kun''yomi'),
    (3, 'nanori', 'Nanori'),
    (4, 'sound', 'Sound');

INSERT INTO ReadingTypePresentation
    (ReadingTypeId, LanguageCode, Label, SortOrder, IsCollapsible, IsInitiallyExpanded) VALUES
    (4, 'en', 'Sound', 0, 0, 1),
    (1, 'en', 'On''yomi', 1, 0, 1),
    (2, 'en', 'Kun''yomi', 2, 0, 1),
    (3, 'en', 'Name readings', 3, 1, 0),
    (4, 'ja', '読み', 0, 0, 1),
    (1, 'ja', '音読み', 1, 0, 1),
    (2, 'ja', '訓読み', 2, 0, 1),
    (3, 'ja', '名乗り', 3, 1, 0);

-- 'flashcardimage' and 'animation' are the roles the packaged image catalog hands out.
INSERT INTO AssetRole (Id, Code) VALUES
    (1, 'mnemonicimage'),
    (2, 'flashcardimage'),
    (3, 'animation');

INSERT INTO PartOfSpeech (Id, Code, Name) VALUES
    (1, 'n', 'noun'),
    (2, 'num', 'numeric'),
    (3, 'v1', 'Ichidan verb'),
    (4, 'v5k', 'Godan verb with ''ku'' ending'),
    (5, 'v5k-s', 'Godan verb - Iku/Yuku special class'),
    (6, 'v5m', 'Godan verb with ''mu'' ending'),
    (7, 'v5u', 'Godan verb with ''u'' ending'),
    (8, 'vk', 'Kuru verb - special class'),
    (9, 'vt', 'transitive verb'),
    (10, 'vi', 'intransitive verb'),
    (11, 'adj-i', 'adjective (keiyoushi)'),
    (12, 'adj-na', 'adjectival noun (na-adjective)'),
    (13, 'adv', 'adverb'),
    (14, 'conj', 'conjunction'),
    (15, 'aux-v', 'auxiliary verb'),
    (16, 'suf', 'suffix');

INSERT INTO Tag (Id, Code) VALUES
    (1, 'X'),
    (2, 'vulg'),
    (3, 'pol');
