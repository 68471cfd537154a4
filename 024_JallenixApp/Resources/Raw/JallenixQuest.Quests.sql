-- JallenixQuest.Quests.db: the built-in quests (read-only). Items name content by StableKey
-- (see JallenixQuest.Content.ja.sql); nothing here joins the content files.
-- Options: the speaking part is dropped by QuestService for now ('reading-listening-speaking'
-- becomes 'reading-listening', 'speaking-only' disappears), so a quest must not also carry its own
-- 'reading-listening' option, or two options would end up with the same code.
PRAGMA user_version = 1;

CREATE TABLE DatabaseMetadata (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE Quest (
    Id                 INTEGER PRIMARY KEY,
    StableKey          TEXT NOT NULL UNIQUE,
    TargetLanguageCode TEXT NOT NULL,
    Title              TEXT NOT NULL,
    Description        TEXT NULL,
    SortOrder          INTEGER NOT NULL,
    IsActive           INTEGER NOT NULL CHECK (IsActive IN (0, 1)),
    IsFree             INTEGER NOT NULL CHECK (IsFree IN (0, 1))
);

CREATE TABLE QuestItem (
    QuestId               INTEGER NOT NULL REFERENCES Quest(Id),
    LearningItemStableKey TEXT NOT NULL,
    SortOrder             INTEGER NOT NULL,
    PRIMARY KEY (QuestId, SortOrder),
    UNIQUE (QuestId, LearningItemStableKey)
);
CREATE INDEX IX_QuestItem_Item ON QuestItem (LearningItemStableKey);

CREATE TABLE QuestOption (
    Id          INTEGER PRIMARY KEY,
    QuestId     INTEGER NOT NULL REFERENCES Quest(Id),
    OptionCode  TEXT NOT NULL,
    DisplayName TEXT NOT NULL,
    SortOrder   INTEGER NOT NULL,
    IsDefault   INTEGER NOT NULL CHECK (IsDefault IN (0, 1)),
    UNIQUE (QuestId, OptionCode)
);

CREATE TABLE QuestOptionSkill (
    QuestOptionId INTEGER NOT NULL REFERENCES QuestOption(Id),
    SkillCode     TEXT NOT NULL CHECK (SkillCode IN ('reading', 'listening', 'speaking', 'writing')),
    SortOrder     INTEGER NOT NULL,
    PRIMARY KEY (QuestOptionId, SkillCode)
);

INSERT INTO DatabaseMetadata (Key, Value) VALUES
    ('ContentVersion', '2026.12.14.1'),
    ('CreatedUtc', '2026-12-14T00:00:00Z');

INSERT INTO Quest (Id, StableKey, TargetLanguageCode, Title, Description, SortOrder, IsActive, IsFree) VALUES
    (1, 'ja:quest:hiragana', 'ja', 'Hiragana', 'The 46 basic hiragana, the first Japanese script to learn.', 10, 1, 1),
    (2, 'ja:quest:katakana', 'ja', 'Katakana', 'The 46 basic katakana, used for loanwords such as コーヒー.', 20, 1, 1),
    (3, 'ja:quest:numbers', 'ja', 'Numbers', 'The numerals zero to ten, as kanji and as words.', 30, 1, 1),
    (4, 'ja:quest:everyday-words', 'ja', 'Everyday Words', 'Common first words: people, places, food, verbs and adjectives.', 40, 1, 1),
    (5, 'ja:quest:travel-phrases', 'ja', 'Travel Phrases', 'Greetings and questions for a first trip to Japan.', 50, 1, 1);

-- Kana quests: one item per character, keyed by code point.
WITH RECURSIVE n (i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 46),
Script (QuestId, Chars) AS (VALUES
    (1, 'あいうえおかきくけこさしすせそたちつてとなにぬねのはひふへほまみむめもやゆよらりるれろわをん'),
    (2, 'アイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワヲン'))
INSERT INTO QuestItem (QuestId, LearningItemStableKey, SortOrder)
SELECT QuestId, 'ja:grapheme:' || printf('%x', unicode(substr(Chars, i, 1))), i
FROM Script JOIN n ON n.i <= length(Chars)
ORDER BY QuestId, i;

-- Numbers: the numeral kanji 零 一 二 三 四 五 六 七 八 九 十, then the number words.
INSERT INTO QuestItem (QuestId, LearningItemStableKey, SortOrder) VALUES
    (3, 'ja:grapheme:96f6', 1), (3, 'ja:grapheme:4e00', 2), (3, 'ja:grapheme:4e8c', 3),
    (3, 'ja:grapheme:4e09', 4), (3, 'ja:grapheme:56db', 5), (3, 'ja:grapheme:4e94', 6),
    (3, 'ja:grapheme:516d', 7), (3, 'ja:grapheme:4e03', 8), (3, 'ja:grapheme:516b', 9),
    (3, 'ja:grapheme:4e5d', 10), (3, 'ja:grapheme:5341', 11);
INSERT INTO QuestItem (QuestId, LearningItemStableKey, SortOrder)
SELECT 3, 'ja:lexeme:' || value, 12 + key
FROM json_each('["rei","ichi","ni","san","yon","go","roku","nana","hachi","kyuu","juu"]');

INSERT INTO QuestItem (QuestId, LearningItemStableKey, SortOrder)
SELECT 4, 'ja:lexeme:' || value, 1 + key
FROM json_each('["hito","tomodachi","sensei","gakusei","gakkou","inu","neko","sakana","hana","ki",
    "yama","kawa","ame","mizu","koohii","pan","hon","terebi","kuruma","densha","nihon",
    "kyou","ashita","jikan","kin","gin","kane","taberu","nomu","miru","iku","kuru","kaku","kau",
    "ookii","chiisai","atarashii","kirei","totemo","demo","soshite","tachi","masu"]');

INSERT INTO QuestItem (QuestId, LearningItemStableKey, SortOrder)
SELECT 5, 'ja:phrase:travel:' || value, 1 + key
FROM json_each('["hello","good-morning","good-evening","thank-you","excuse-me","please","yes",
    "i-do-not-understand","where-is-station","next-train","water-please","how-much","delicious"]');

-- Every quest offers the same options; reading only is the default.
INSERT INTO QuestOption (Id, QuestId, OptionCode, DisplayName, SortOrder, IsDefault)
SELECT (q.Id - 1) * 10 + o.column1, q.Id, o.column2, o.column3, o.column1, o.column1 = 1
FROM Quest q, (VALUES
    (1, 'reading-only', 'Reading Only'),
    (2, 'listening-only', 'Listening Only'),
    (3, 'reading-listening-speaking', 'Reading + Listening + Speaking'),
    (4, 'speaking-only', 'Speaking Only')) o
ORDER BY q.Id, o.column1;

INSERT INTO QuestOptionSkill (QuestOptionId, SkillCode, SortOrder)
SELECT qo.Id, s.column2, s.column3
FROM QuestOption qo JOIN (VALUES
    ('reading-only', 'reading', 1),
    ('listening-only', 'listening', 1),
    ('reading-listening-speaking', 'reading', 1),
    ('reading-listening-speaking', 'listening', 2),
    ('reading-listening-speaking', 'speaking', 3),
    ('speaking-only', 'speaking', 1)) s ON s.column1 = qo.OptionCode
ORDER BY qo.Id, s.column3;

-- Consistency checks: every count must be 0, or the CHECK names the failed one and the build stops.
CREATE TEMP TABLE MustBeZero (
    QuestWithoutOneDefaultOption INTEGER CHECK (QuestWithoutOneDefaultOption = 0),
    OptionWithoutSkills          INTEGER CHECK (OptionWithoutSkills = 0),
    QuestWithoutItems            INTEGER CHECK (QuestWithoutItems = 0)
);
INSERT INTO MustBeZero SELECT
    (SELECT COUNT(*) FROM Quest q WHERE (SELECT COUNT(*) FROM QuestOption o WHERE o.QuestId = q.Id AND o.IsDefault = 1) <> 1),
    (SELECT COUNT(*) FROM QuestOption o WHERE NOT EXISTS (SELECT 1 FROM QuestOptionSkill s WHERE s.QuestOptionId = o.Id)),
    (SELECT COUNT(*) FROM Quest q WHERE NOT EXISTS (SELECT 1 FROM QuestItem i WHERE i.QuestId = q.Id));
