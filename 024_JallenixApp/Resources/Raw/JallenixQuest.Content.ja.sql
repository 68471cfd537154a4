-- JallenixQuest.Content.ja.db: the Japanese content (graphemes, words, phrases).
-- At runtime this file is opened as main, read-only, with JallenixQuest.Core.db ATTACHed; the
-- *TypeId, *WritingSystemId, AssetRoleId, PartOfSpeechId and TagId columns hold core ids.
-- build-databases.py runs this script with the core file attached, so lookups below go by Code.
-- Keys: graphemes 'ja:grapheme:{lower-case hex code point}', lexemes 'ja:lexeme:{romaji}',
-- phrases 'ja:phrase:travel:{name}', components 'ja:component:{hex}'.
PRAGMA user_version = 1;

CREATE TABLE DatabaseMetadata (
    Key   TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE ContentItem (
    Id         INTEGER PRIMARY KEY,
    StableKey  TEXT NOT NULL UNIQUE,
    ItemTypeId INTEGER NOT NULL,
    IsActive   INTEGER NOT NULL DEFAULT 1 CHECK (IsActive IN (0, 1))
);

CREATE TABLE Meaning (
    Id           INTEGER PRIMARY KEY,
    Text         TEXT NOT NULL,
    LanguageCode TEXT NOT NULL,
    UNIQUE (LanguageCode, Text)
);

CREATE TABLE ContentItemMeaning (
    ContentItemId INTEGER NOT NULL REFERENCES ContentItem(Id),
    MeaningId     INTEGER NOT NULL REFERENCES Meaning(Id),
    SortOrder     INTEGER NOT NULL,
    IsPrimary     INTEGER NOT NULL DEFAULT 0 CHECK (IsPrimary IN (0, 1)),
    PRIMARY KEY (ContentItemId, MeaningId)
);
CREATE INDEX IX_ContentItemMeaning_Meaning ON ContentItemMeaning (MeaningId);

CREATE TABLE Asset (
    Id           INTEGER PRIMARY KEY,
    RelativePath TEXT NOT NULL UNIQUE,
    MimeType     TEXT NOT NULL
);

CREATE TABLE ContentItemAsset (
    ContentItemId INTEGER NOT NULL REFERENCES ContentItem(Id),
    AssetId       INTEGER NOT NULL REFERENCES Asset(Id),
    AssetRoleId   INTEGER NOT NULL,
    SortOrder     INTEGER NOT NULL,
    PRIMARY KEY (ContentItemId, AssetId, AssetRoleId)
);

-- UnicodeSequence is 'U+XXXX' per code point; Component.UnicodeSequence uses the same format.
CREATE TABLE Grapheme (
    ContentItemId   INTEGER PRIMARY KEY REFERENCES ContentItem(Id),
    Text            TEXT NOT NULL,
    WritingSystemId INTEGER NOT NULL,
    UnicodeSequence TEXT NOT NULL,
    SortOrder       INTEGER NULL,
    IsSmall         INTEGER NOT NULL DEFAULT 0 CHECK (IsSmall IN (0, 1))
);
CREATE INDEX IX_Grapheme_Text ON Grapheme (Text);
CREATE INDEX IX_Grapheme_UnicodeSequence ON Grapheme (UnicodeSequence);

CREATE TABLE GraphemeReading (
    Id              INTEGER PRIMARY KEY,
    GraphemeId      INTEGER NOT NULL REFERENCES Grapheme(ContentItemId),
    ReadingTypeId   INTEGER NOT NULL,
    ReadingText     TEXT NOT NULL,
    WritingSystemId INTEGER NOT NULL,
    SortOrder       INTEGER NOT NULL
);
CREATE INDEX IX_GraphemeReading_Grapheme ON GraphemeReading (GraphemeId, SortOrder);

CREATE TABLE GraphemeReadingTransliteration (
    GraphemeReadingId     INTEGER NOT NULL REFERENCES GraphemeReading(Id),
    Text                  TEXT NOT NULL,
    TargetWritingSystemId INTEGER NOT NULL,
    SortOrder             INTEGER NOT NULL,
    PRIMARY KEY (GraphemeReadingId, TargetWritingSystemId, SortOrder)
);

CREATE TABLE Component (
    ContentItemId   INTEGER PRIMARY KEY REFERENCES ContentItem(Id),
    DisplayText     TEXT NULL,
    UnicodeSequence TEXT NULL
);

-- ParentLinkId NULL marks a top-level part; nested parts point at their parent link.
CREATE TABLE GraphemeComponent (
    Id              INTEGER PRIMARY KEY,
    GraphemeId      INTEGER NOT NULL REFERENCES Grapheme(ContentItemId),
    ComponentId     INTEGER NOT NULL REFERENCES Component(ContentItemId),
    ParentLinkId    INTEGER NULL REFERENCES GraphemeComponent(Id),
    SortOrder       INTEGER NOT NULL,
    Position        TEXT NULL,
    Depth           INTEGER NULL,
    IsFormalRadical INTEGER NOT NULL DEFAULT 0 CHECK (IsFormalRadical IN (0, 1))
);
CREATE INDEX IX_GraphemeComponent_Grapheme ON GraphemeComponent (GraphemeId);
CREATE INDEX IX_GraphemeComponent_Component ON GraphemeComponent (ComponentId);

-- SVG path data in a 109x109 box; StrokeType is the KanjiVG stroke class.
CREATE TABLE Stroke (
    GraphemeId  INTEGER NOT NULL REFERENCES Grapheme(ContentItemId),
    StrokeOrder INTEGER NOT NULL,
    PathData    TEXT NOT NULL,
    StrokeType  TEXT NULL,
    PRIMARY KEY (GraphemeId, StrokeOrder)
);

CREATE TABLE Lexeme (
    ContentItemId INTEGER PRIMARY KEY REFERENCES ContentItem(Id)
);

CREATE TABLE LexemeForm (
    Id                     INTEGER PRIMARY KEY,
    LexemeId               INTEGER NOT NULL REFERENCES Lexeme(ContentItemId),
    Text                   TEXT NOT NULL,
    PrimaryWritingSystemId INTEGER NOT NULL,
    IsPrimary              INTEGER NOT NULL DEFAULT 0 CHECK (IsPrimary IN (0, 1)),
    IsCommon               INTEGER NOT NULL DEFAULT 0 CHECK (IsCommon IN (0, 1)),
    SortOrder              INTEGER NOT NULL,
    UNIQUE (LexemeId, Text)
);
CREATE INDEX IX_LexemeForm_Text ON LexemeForm (Text);

CREATE TABLE LexemeReading (
    Id                     INTEGER PRIMARY KEY,
    LexemeId               INTEGER NOT NULL REFERENCES Lexeme(ContentItemId),
    ReadingText            TEXT NOT NULL,
    PrimaryWritingSystemId INTEGER NOT NULL,
    IsPrimary              INTEGER NOT NULL DEFAULT 0 CHECK (IsPrimary IN (0, 1)),
    IsCommon               INTEGER NOT NULL DEFAULT 0 CHECK (IsCommon IN (0, 1)),
    SortOrder              INTEGER NOT NULL,
    UNIQUE (LexemeId, ReadingText)
);
CREATE INDEX IX_LexemeReading_Text ON LexemeReading (ReadingText);

-- Position is the 0-based character index of the grapheme in the form's text.
CREATE TABLE LexemeFormGrapheme (
    LexemeFormId INTEGER NOT NULL REFERENCES LexemeForm(Id),
    GraphemeId   INTEGER NOT NULL REFERENCES Grapheme(ContentItemId),
    Position     INTEGER NOT NULL,
    PRIMARY KEY (LexemeFormId, Position)
);

CREATE TABLE Sense (
    Id        INTEGER PRIMARY KEY,
    LexemeId  INTEGER NOT NULL REFERENCES Lexeme(ContentItemId),
    SortOrder INTEGER NOT NULL
);
CREATE INDEX IX_Sense_Lexeme ON Sense (LexemeId, SortOrder);

CREATE TABLE SenseGloss (
    SenseId      INTEGER NOT NULL REFERENCES Sense(Id),
    LanguageCode TEXT NOT NULL,
    GlossText    TEXT NOT NULL,
    SortOrder    INTEGER NOT NULL,
    PRIMARY KEY (SenseId, LanguageCode, SortOrder)
);

CREATE TABLE SensePartOfSpeech (
    SenseId        INTEGER NOT NULL REFERENCES Sense(Id),
    PartOfSpeechId INTEGER NOT NULL,
    PRIMARY KEY (SenseId, PartOfSpeechId)
);

CREATE TABLE SenseTag (
    SenseId INTEGER NOT NULL REFERENCES Sense(Id),
    TagId   INTEGER NOT NULL,
    PRIMARY KEY (SenseId, TagId)
);

CREATE TABLE Phrase (
    ContentItemId           INTEGER PRIMARY KEY REFERENCES ContentItem(Id),
    LanguageCode            TEXT NOT NULL,
    ExplanationLanguageCode TEXT NOT NULL,
    WritingSystemId         INTEGER NOT NULL,
    PromptText              TEXT NOT NULL,
    AnswerText              TEXT NOT NULL,
    PronunciationText       TEXT NOT NULL
);

INSERT INTO DatabaseMetadata (Key, Value) VALUES
    ('ContentVersion', '2026.12.14.1'),
    ('CreatedUtc', '2026-12-14T00:00:00Z');

-- ---------------------------------------------------------------------------------------------
-- Source data. The temp tables below only feed the INSERTs further down; they are not kept.
-- ---------------------------------------------------------------------------------------------

-- Kana in table order, with Hepburn romaji. Each katakana twin is its hiragana's code point + 0x60.
CREATE TEMP TABLE Kana (Text TEXT NOT NULL, Romaji TEXT NOT NULL, IsSmall INTEGER NOT NULL DEFAULT 0);
INSERT INTO Kana (Text, Romaji) VALUES
('あ','a'),('い','i'),('う','u'),('え','e'),('お','o'),
('か','ka'),('き','ki'),('く','ku'),('け','ke'),('こ','ko'),
('さ','sa'),('し','shi'),('す','su'),('せ','se'),('そ','so'),
('た','ta'),('ち','chi'),('つ','tsu'),('て','te'),('と','to'),
('な','na'),('に','ni'),('ぬ','nu'),('ね','ne'),('の','no'),
('は','ha'),('ひ','hi'),('ふ','fu'),('へ','he'),('ほ','ho'),
('ま','ma'),('み','mi'),('む','mu'),('め','me'),('も','mo'),
('や','ya'),('ゆ','yu'),('よ','yo'),
('ら','ra'),('り','ri'),('る','ru'),('れ','re'),('ろ','ro'),
('わ','wa'),('を','wo'),('ん','n'),
('が','ga'),('ぎ','gi'),('ぐ','gu'),('げ','ge'),('ご','go'),
('ざ','za'),('じ','ji'),('ず','zu'),('ぜ','ze'),('ぞ','zo'),
('だ','da'),('ぢ','ji'),('づ','zu'),('で','de'),('ど','do'),
('ば','ba'),('び','bi'),('ぶ','bu'),('べ','be'),('ぼ','bo'),
('ぱ','pa'),('ぴ','pi'),('ぷ','pu'),('ぺ','pe'),('ぽ','po');
INSERT INTO Kana (Text, Romaji, IsSmall) VALUES
('ぁ','a',1),('ぃ','i',1),('ぅ','u',1),('ぇ','e',1),('ぉ','o',1),
('っ','tsu',1),('ゃ','ya',1),('ゅ','yu',1),('ょ','yo',1),('ゎ','wa',1);

-- Kanji with English meanings (the first is the primary one).
CREATE TEMP TABLE Kanji (Text TEXT NOT NULL, Meanings TEXT NOT NULL);
INSERT INTO Kanji VALUES
('零','["zero","spill","overflow"]'),('一','["one"]'),('二','["two"]'),('三','["three"]'),
('四','["four"]'),('五','["five"]'),('六','["six"]'),('七','["seven"]'),('八','["eight"]'),
('九','["nine"]'),('十','["ten"]'),
('人','["person"]'),('山','["mountain"]'),('川','["river","stream"]'),
('日','["day","sun","Japan"]'),('木','["tree","wood"]'),('月','["month","moon"]'),
('田','["rice field","rice paddy"]'),('子','["child"]'),('土','["soil","earth","ground"]'),
('立','["stand up","rise"]'),('大','["large","big"]'),('小','["little","small"]'),
('犬','["dog"]'),('猫','["cat"]'),('本','["book","origin","main","true"]'),('水','["water"]'),
('学','["study","learning","science"]'),('校','["school","exam","proof"]'),
('先','["before","ahead","previous"]'),('生','["life","birth","genuine"]'),
('食','["eat","food"]'),('飲','["drink","swallow"]'),('見','["see","look at","opinion"]'),
('行','["go","journey","carry out"]'),('来','["come","next"]'),('新','["new"]'),
('車','["car","vehicle","wheel"]'),('金','["gold","money","metal"]'),('銀','["silver"]'),
('電','["electricity"]'),('友','["friend"]'),('達','["attain","reach","plural suffix"]'),
('時','["time","hour"]'),('間','["interval","space","between"]'),('今','["now"]'),
('明','["bright","light"]'),('雨','["rain"]'),('花','["flower"]'),('魚','["fish"]'),
('書','["write"]'),('買','["buy"]');

-- Kanji readings in order: on'yomi in katakana, kun'yomi and nanori in hiragana ('.' marks
-- okurigana, '-' a prefix or suffix), each with its romaji.
CREATE TEMP TABLE KanjiReading (Kanji TEXT NOT NULL, Type TEXT NOT NULL, Reading TEXT NOT NULL, Romaji TEXT NOT NULL);
INSERT INTO KanjiReading VALUES
('零','on','レイ','rei'),('零','kun','こぼ.れる','kobo.reru'),
('一','on','イチ','ichi'),('一','on','イツ','itsu'),('一','kun','ひと-','hito-'),('一','kun','ひと.つ','hito.tsu'),
('二','on','ニ','ni'),('二','on','ジ','ji'),('二','kun','ふた','futa'),('二','kun','ふた.つ','futa.tsu'),
('三','on','サン','san'),('三','kun','み','mi'),('三','kun','み.つ','mi.tsu'),('三','kun','みっ.つ','mit.tsu'),
('四','on','シ','shi'),('四','kun','よ','yo'),('四','kun','よ.つ','yo.tsu'),('四','kun','よっ.つ','yot.tsu'),('四','kun','よん','yon'),
('五','on','ゴ','go'),('五','kun','いつ','itsu'),('五','kun','いつ.つ','itsu.tsu'),
('六','on','ロク','roku'),('六','on','リク','riku'),('六','kun','む','mu'),('六','kun','む.つ','mu.tsu'),('六','kun','むっ.つ','mut.tsu'),
('七','on','シチ','shichi'),('七','kun','なな','nana'),('七','kun','なな.つ','nana.tsu'),('七','kun','なの','nano'),
('八','on','ハチ','hachi'),('八','kun','や','ya'),('八','kun','や.つ','ya.tsu'),('八','kun','やっ.つ','yat.tsu'),
('九','on','キュウ','kyuu'),('九','on','ク','ku'),('九','kun','ここの','kokono'),('九','kun','ここの.つ','kokono.tsu'),
('十','on','ジュウ','juu'),('十','on','ジッ','jit'),('十','kun','とお','too'),('十','kun','と','to'),
('人','on','ジン','jin'),('人','on','ニン','nin'),('人','kun','ひと','hito'),('人','kun','-り','-ri'),
('山','on','サン','san'),('山','on','セン','sen'),('山','kun','やま','yama'),
('川','on','セン','sen'),('川','kun','かわ','kawa'),
('日','on','ニチ','nichi'),('日','on','ジツ','jitsu'),('日','kun','ひ','hi'),('日','kun','-び','-bi'),('日','kun','-か','-ka'),
('日','nanori','あき','aki'),('日','nanori','はる','haru'),
('木','on','ボク','boku'),('木','on','モク','moku'),('木','kun','き','ki'),('木','kun','こ-','ko-'),
('月','on','ゲツ','getsu'),('月','on','ガツ','gatsu'),('月','kun','つき','tsuki'),
('田','on','デン','den'),('田','kun','た','ta'),
('子','on','シ','shi'),('子','on','ス','su'),('子','kun','こ','ko'),
('土','on','ド','do'),('土','on','ト','to'),('土','kun','つち','tsuchi'),
('立','on','リツ','ritsu'),('立','kun','た.つ','ta.tsu'),('立','kun','た.てる','ta.teru'),
('大','on','ダイ','dai'),('大','on','タイ','tai'),('大','kun','おお-','oo-'),('大','kun','おお.きい','oo.kii'),
('大','nanori','ひろ','hiro'),('大','nanori','まさる','masaru'),
('小','on','ショウ','shou'),('小','kun','ちい.さい','chii.sai'),('小','kun','こ-','ko-'),
('犬','on','ケン','ken'),('犬','kun','いぬ','inu'),
('猫','on','ビョウ','byou'),('猫','kun','ねこ','neko'),
('本','on','ホン','hon'),('本','kun','もと','moto'),
('水','on','スイ','sui'),('水','kun','みず','mizu'),
('学','on','ガク','gaku'),('学','kun','まな.ぶ','mana.bu'),
('校','on','コウ','kou'),('校','on','キョウ','kyou'),
('先','on','セン','sen'),('先','kun','さき','saki'),('先','kun','ま.ず','ma.zu'),
('生','on','セイ','sei'),('生','on','ショウ','shou'),('生','kun','い.きる','i.kiru'),('生','kun','う.まれる','u.mareru'),('生','kun','なま','nama'),
('食','on','ショク','shoku'),('食','on','ジキ','jiki'),('食','kun','た.べる','ta.beru'),('食','kun','く.う','ku.u'),
('飲','on','イン','in'),('飲','kun','の.む','no.mu'),
('見','on','ケン','ken'),('見','kun','み.る','mi.ru'),('見','kun','み.える','mi.eru'),('見','kun','み.せる','mi.seru'),
('行','on','コウ','kou'),('行','on','ギョウ','gyou'),('行','kun','い.く','i.ku'),('行','kun','ゆ.く','yu.ku'),('行','kun','おこな.う','okona.u'),
('来','on','ライ','rai'),('来','kun','く.る','ku.ru'),('来','kun','きた.る','kita.ru'),
('新','on','シン','shin'),('新','kun','あたら.しい','atara.shii'),('新','kun','あら.た','ara.ta'),
('車','on','シャ','sha'),('車','kun','くるま','kuruma'),
('金','on','キン','kin'),('金','on','コン','kon'),('金','kun','かね','kane'),('金','kun','かな-','kana-'),
('銀','on','ギン','gin'),('銀','kun','しろがね','shirogane'),
('電','on','デン','den'),
('友','on','ユウ','yuu'),('友','kun','とも','tomo'),
('達','on','タツ','tatsu'),('達','on','ダ','da'),('達','kun','-たち','-tachi'),
('時','on','ジ','ji'),('時','kun','とき','toki'),('時','kun','-どき','-doki'),
('間','on','カン','kan'),('間','on','ケン','ken'),('間','kun','あいだ','aida'),('間','kun','ま','ma'),
('今','on','コン','kon'),('今','on','キン','kin'),('今','kun','いま','ima'),
('明','on','メイ','mei'),('明','on','ミョウ','myou'),('明','kun','あか.るい','aka.rui'),('明','kun','あ.ける','a.keru'),('明','kun','あ.す','a.su'),
('雨','on','ウ','u'),('雨','kun','あめ','ame'),('雨','kun','あま-','ama-'),
('花','on','カ','ka'),('花','on','ケ','ke'),('花','kun','はな','hana'),
('魚','on','ギョ','gyo'),('魚','kun','うお','uo'),('魚','kun','さかな','sakana'),
('書','on','ショ','sho'),('書','kun','か.く','ka.ku'),
('買','on','バイ','bai'),('買','kun','か.う','ka.u');

-- Kanji parts: Id is the GraphemeComponent id, Parent the id of the enclosing part (NULL = top).
CREATE TEMP TABLE Part (Id INTEGER PRIMARY KEY, Kanji TEXT NOT NULL, Part TEXT NOT NULL, Parent INTEGER, Position TEXT, IsRadical INTEGER NOT NULL);
INSERT INTO Part VALUES
(1,'猫','犭',NULL,'left',1),(2,'猫','苗',NULL,'right',0),(3,'猫','艹',2,'top',0),(4,'猫','田',2,'bottom',0),
(5,'時','日',NULL,'left',1),(6,'時','寺',NULL,'right',0),(7,'時','土',6,'top',0),(8,'時','寸',6,'bottom',0),
(9,'新','亲',NULL,'left',0),(10,'新','立',9,'top',0),(11,'新','木',9,'bottom',0),(12,'新','斤',NULL,'right',1),
(13,'校','木',NULL,'left',1),(14,'校','交',NULL,'right',0),
(15,'本','木',NULL,NULL,1),(16,'本','一',NULL,'bottom',0),
(17,'明','日',NULL,'left',1),(18,'明','月',NULL,'right',0),
(19,'間','門',NULL,'enclosure',1),(20,'間','日',NULL,'inside',0),
(21,'飲','飠',NULL,'left',1),(22,'飲','欠',NULL,'right',0),
(23,'銀','金',NULL,'left',1),(24,'銀','艮',NULL,'right',0),
(25,'花','艹',NULL,'top',1),(26,'花','化',NULL,'bottom',0),
(27,'電','雨',NULL,'top',1),(28,'電','电',NULL,'bottom',0),
(29,'学','⺍',NULL,'top',0),(30,'学','冖',NULL,'middle',0),(31,'学','子',NULL,'bottom',1);

-- Stroke paths, in stroke order.
CREATE TEMP TABLE KanjiStroke (Kanji TEXT NOT NULL, Type TEXT NOT NULL, Path TEXT NOT NULL);
INSERT INTO KanjiStroke VALUES
('一','㇐','M12,54.5c10,1,25,0.5,42,-0.5c15,-1,30,-1.5,43,-1'),
('二','㇐','M25,31c8,0.8,20,0,30,-0.6c9,-0.5,17,-1,24,-1'),
('二','㇐','M13,80c12,1,28,0.2,45,-1c14,-1,28,-1.5,39,-1'),
('三','㇐','M26,25.5c8,0.8,18,0.2,28,-0.5c8,-0.6,16,-1,22,-1'),
('三','㇐','M31,53.5c7,0.6,15,0.2,23,-0.4c6,-0.4,12,-0.6,17,-0.6'),
('三','㇐','M14,86c12,1,28,0.3,45,-0.8c14,-0.9,27,-1.4,38,-1.2'),
('人','㇒','M53,15c0.5,4,0.3,12,-1,20c-3,20,-15,45,-38,62'),
('人','㇏','M54,45c8,15,20,33,42,48'),
('山','㇑','M54.5,13c1,1.2,1.4,3,1.4,5v64'),
('山','㇄','M21,43c1,1.2,1.5,3,1.5,5v38c0,2,1.5,3,3.5,3h60'),
('山','㇑','M88,41c1,1.2,1.5,3,1.5,5v44'),
('川','㇒','M30,22c0.5,2,0.5,5,0.5,8c0,25,-5,45,-15,60'),
('川','㇑','M54,26c0.8,1.2,1.2,3,1.2,5v48'),
('川','㇑','M84,16c0.8,1.2,1.2,3,1.2,5v75'),
('日','㇑','M30,20c1,1.2,1.7,3,1.7,5v66'),
('日','㇕','M32,23h42c2.5,0,4,1.5,4,4v65'),
('日','㇐','M32,55h44'),
('日','㇐','M32,88h44'),
('木','㇐','M17,39h76'),
('木','㇑','M54,12c0.8,1.2,1.3,3,1.3,5v80'),
('木','㇒','M54,40c-8,20,-22,37,-40,48'),
('木','㇏','M57,41c8,15,20,30,36,40');

-- Words. Forms and readings are JSON arrays; the first of each is the primary one. A form's
-- writing system follows its text (any kanji: kanji, else katakana or hiragana).
CREATE TEMP TABLE Word (Romaji TEXT NOT NULL, Forms TEXT NOT NULL, Readings TEXT NOT NULL);
INSERT INTO Word VALUES
('hito','["人","ひと"]','["ひと"]'),('inu','["犬","いぬ"]','["いぬ"]'),('neko','["猫","ねこ"]','["ねこ"]'),
('hon','["本","ほん"]','["ほん"]'),('mizu','["水","みず"]','["みず"]'),('yama','["山","やま"]','["やま"]'),
('kawa','["川","かわ"]','["かわ"]'),('ki','["木","き"]','["き"]'),('hana','["花","はな"]','["はな"]'),
('sakana','["魚","さかな"]','["さかな","うお"]'),('ame','["雨","あめ"]','["あめ"]'),
('nihon','["日本","にほん"]','["にほん","にっぽん"]'),('gakkou','["学校","がっこう"]','["がっこう"]'),
('sensei','["先生","せんせい"]','["せんせい"]'),('gakusei','["学生","がくせい"]','["がくせい"]'),
('tomodachi','["友達","ともだち","友だち"]','["ともだち"]'),('kuruma','["車","くるま"]','["くるま"]'),
('densha','["電車","でんしゃ"]','["でんしゃ"]'),('kin','["金","きん"]','["きん"]'),
('kane','["金","かね"]','["かね"]'),('gin','["銀","ぎん"]','["ぎん"]'),
('jikan','["時間","じかん"]','["じかん"]'),('kyou','["今日","きょう"]','["きょう"]'),
('ashita','["明日","あした"]','["あした","あす"]'),
('taberu','["食べる","たべる"]','["たべる"]'),('nomu','["飲む","のむ"]','["のむ"]'),
('miru','["見る","みる"]','["みる"]'),('iku','["行く","いく"]','["いく","ゆく"]'),
('kuru','["来る","くる"]','["くる"]'),('kaku','["書く","かく"]','["かく"]'),('kau','["買う","かう"]','["かう"]'),
('ookii','["大きい","おおきい"]','["おおきい"]'),('chiisai','["小さい","ちいさい"]','["ちいさい"]'),
('atarashii','["新しい","あたらしい"]','["あたらしい"]'),('kirei','["きれい"]','["きれい"]'),
('koohii','["コーヒー"]','["コーヒー"]'),('terebi','["テレビ"]','["テレビ"]'),('pan','["パン"]','["パン"]'),
('totemo','["とても"]','["とても"]'),('demo','["でも"]','["でも"]'),('soshite','["そして"]','["そして"]'),
('tachi','["たち","達"]','["たち"]'),('masu','["ます"]','["ます"]'),
('rei','["零","れい"]','["れい"]'),('ichi','["一","いち"]','["いち"]'),('ni','["二","に"]','["に"]'),
('san','["三","さん"]','["さん"]'),('yon','["四","よん"]','["よん","し"]'),('go','["五","ご"]','["ご"]'),
('roku','["六","ろく"]','["ろく"]'),('nana','["七","なな"]','["なな","しち"]'),('hachi','["八","はち"]','["はち"]'),
('kyuu','["九","きゅう"]','["きゅう","く"]'),('juu','["十","じゅう"]','["じゅう","とお"]');

-- Forms and readings that are not marked common (everything else is).
CREATE TEMP TABLE Uncommon (Romaji TEXT NOT NULL, Text TEXT NOT NULL);
INSERT INTO Uncommon VALUES ('tomodachi','友だち'),('tachi','達'),('sakana','うお'),('juu','とお');

-- Senses in order: JMdict part-of-speech codes and English glosses.
CREATE TEMP TABLE WordSense (Romaji TEXT NOT NULL, Pos TEXT NOT NULL, Glosses TEXT NOT NULL);
INSERT INTO WordSense VALUES
('hito','["n"]','["person","human","people"]'),
('inu','["n"]','["dog"]'),
('neko','["n"]','["cat"]'),
('hon','["n"]','["book","volume"]'),
('mizu','["n"]','["water","cold water"]'),
('yama','["n"]','["mountain","hill"]'),
('kawa','["n"]','["river","stream"]'),
('ki','["n"]','["tree","shrub"]'),('ki','["n"]','["wood","timber"]'),
('hana','["n"]','["flower","blossom"]'),
('sakana','["n"]','["fish"]'),
('ame','["n"]','["rain"]'),
('nihon','["n"]','["Japan"]'),
('gakkou','["n"]','["school"]'),
('sensei','["n"]','["teacher","instructor","master"]'),('sensei','["n"]','["doctor"]'),
('gakusei','["n"]','["student (esp. a university student)","student"]'),
('tomodachi','["n"]','["friend","companion"]'),
('kuruma','["n"]','["car","automobile","vehicle"]'),('kuruma','["n"]','["wheel"]'),
('densha','["n"]','["train","electric train"]'),
('kin','["n"]','["gold"]'),('kin','["n"]','["gold (colour)"]'),
('kane','["n"]','["money"]'),('kane','["n"]','["metal"]'),
('gin','["n"]','["silver"]'),('gin','["n"]','["silver (colour)"]'),
('jikan','["n"]','["time"]'),('jikan','["n"]','["hour","hours"]'),
('kyou','["n","adv"]','["today","this day"]'),
('ashita','["n","adv"]','["tomorrow"]'),
('taberu','["v1","vt"]','["to eat"]'),
('nomu','["v5m","vt"]','["to drink","to swallow"]'),
('miru','["v1","vt"]','["to see","to look","to watch"]'),
('iku','["v5k-s","vi"]','["to go","to move (towards)"]'),
('kuru','["vk","vi"]','["to come","to approach"]'),
('kaku','["v5k","vt"]','["to write","to compose"]'),
('kau','["v5u","vt"]','["to buy","to purchase"]'),
('ookii','["adj-i"]','["big","large","great"]'),
('chiisai','["adj-i"]','["small","little","tiny"]'),
('atarashii','["adj-i"]','["new","fresh"]'),
('kirei','["adj-na"]','["pretty","lovely","beautiful"]'),('kirei','["adj-na"]','["clean","tidy"]'),
('koohii','["n"]','["coffee"]'),
('terebi','["n"]','["television","TV"]'),
('pan','["n"]','["bread"]'),
('totemo','["adv"]','["very","awfully","exceedingly"]'),
('demo','["conj"]','["but","however","though"]'),
('soshite','["conj"]','["and","and then","and also"]'),
('tachi','["suf"]','["pluralizing suffix (esp. for people and animals)"]'),
('masu','["aux-v"]','["polite verb ending"]'),
('rei','["num"]','["zero"]'),('ichi','["num"]','["one"]'),('ni','["num"]','["two"]'),
('san','["num"]','["three"]'),('yon','["num"]','["four"]'),('go','["num"]','["five"]'),
('roku','["num"]','["six"]'),('nana','["num"]','["seven"]'),('hachi','["num"]','["eight"]'),
('kyuu','["num"]','["nine"]'),('juu','["num"]','["ten"]');

-- Phrases: keys and texts from JapaneseTravelPhraseSource.
CREATE TEMP TABLE TravelPhrase (Name TEXT NOT NULL, Prompt TEXT NOT NULL, Answer TEXT NOT NULL, Pronunciation TEXT NOT NULL);
INSERT INTO TravelPhrase VALUES
('hello','Hello.','こんにちは。','こんにちは。'),
('good-morning','Good morning.','おはようございます。','おはようございます。'),
('good-evening','Good evening.','こんばんは。','こんばんは。'),
('thank-you','Thank you.','ありがとうございます。','ありがとうございます。'),
('excuse-me','Excuse me.','すみません。','すみません。'),
('please','Please.','お願いします。','おねがいします。'),
('yes','Yes.','はい。','はい。'),
('i-do-not-understand','I don''t understand.','分かりません。','わかりません。'),
('where-is-station','Where is the station?','駅はどこですか。','えきはどこですか。'),
('next-train','When is the next train?','次の電車は何時ですか。','つぎのでんしゃはなんじですか。'),
('water-please','Water, please.','お水をお願いします。','おみずをおねがいします。'),
('how-much','How much is this?','これはいくらですか。','これはいくらですか。'),
('delicious','It''s delicious.','おいしいです。','おいしいです。');

-- Source checks: every count must be 0, or the CHECK names the failed one and the build stops.
CREATE TEMP TABLE SourceCheck (
    ReadingOfUnknownKanji INTEGER CHECK (ReadingOfUnknownKanji = 0),
    KanjiWithoutReading   INTEGER CHECK (KanjiWithoutReading = 0),
    PartOfUnknownKanji    INTEGER CHECK (PartOfUnknownKanji = 0),
    StrokeOfUnknownKanji  INTEGER CHECK (StrokeOfUnknownKanji = 0),
    SenseOfUnknownWord    INTEGER CHECK (SenseOfUnknownWord = 0),
    UnknownPartOfSpeech   INTEGER CHECK (UnknownPartOfSpeech = 0),
    UncommonEntryNotFound INTEGER CHECK (UncommonEntryNotFound = 0)
);
INSERT INTO SourceCheck SELECT
    (SELECT COUNT(*) FROM KanjiReading r WHERE NOT EXISTS (SELECT 1 FROM Kanji k WHERE k.Text = r.Kanji)),
    (SELECT COUNT(*) FROM Kanji k WHERE NOT EXISTS (SELECT 1 FROM KanjiReading r WHERE r.Kanji = k.Text)),
    (SELECT COUNT(*) FROM Part p WHERE NOT EXISTS (SELECT 1 FROM Kanji k WHERE k.Text = p.Kanji)),
    (SELECT COUNT(*) FROM KanjiStroke s WHERE NOT EXISTS (SELECT 1 FROM Kanji k WHERE k.Text = s.Kanji)),
    (SELECT COUNT(*) FROM WordSense ws WHERE NOT EXISTS (SELECT 1 FROM Word w WHERE w.Romaji = ws.Romaji)),
    (SELECT COUNT(*) FROM WordSense ws, json_each(ws.Pos) p
     WHERE NOT EXISTS (SELECT 1 FROM PartOfSpeech pos WHERE pos.Code = p.value)),
    (SELECT COUNT(*) FROM Uncommon u LEFT JOIN Word w ON w.Romaji = u.Romaji
     WHERE NOT EXISTS (SELECT 1 FROM json_each(w.Forms) WHERE value = u.Text)
       AND NOT EXISTS (SELECT 1 FROM json_each(w.Readings) WHERE value = u.Text));

-- ---------------------------------------------------------------------------------------------
-- Graphemes
-- ---------------------------------------------------------------------------------------------
CREATE TEMP TABLE G (Id INTEGER PRIMARY KEY, Key TEXT NOT NULL UNIQUE, Text TEXT NOT NULL, Ws TEXT NOT NULL,
                     SortOrder INTEGER NOT NULL, IsSmall INTEGER NOT NULL, Romaji TEXT);
INSERT INTO G (Key, Text, Ws, SortOrder, IsSmall, Romaji)
SELECT 'ja:grapheme:' || printf('%x', unicode(Text)), Text, 'hiragana', rowid, IsSmall, Romaji FROM Kana ORDER BY rowid;
INSERT INTO G (Key, Text, Ws, SortOrder, IsSmall, Romaji)
SELECT 'ja:grapheme:' || printf('%x', unicode(Text) + 96), char(unicode(Text) + 96), 'katakana', rowid, IsSmall, Romaji
FROM Kana ORDER BY rowid;
INSERT INTO G (Key, Text, Ws, SortOrder, IsSmall)
SELECT 'ja:grapheme:' || printf('%x', unicode(Text)), Text, 'kanji', rowid, 0 FROM Kanji ORDER BY rowid;

INSERT INTO ContentItem (StableKey, ItemTypeId)
SELECT Key, (SELECT Id FROM ContentItemType WHERE Code = 'grapheme') FROM G ORDER BY Id;

INSERT INTO Grapheme (ContentItemId, Text, WritingSystemId, UnicodeSequence, SortOrder, IsSmall)
SELECT ci.Id, G.Text, ws.Id, printf('U+%04X', unicode(G.Text)), G.SortOrder, G.IsSmall
FROM G JOIN ContentItem ci ON ci.StableKey = G.Key JOIN WritingSystem ws ON ws.Code = G.Ws;

-- Every reading: a kana's sound is the kana itself; kanji readings come from KanjiReading.
CREATE TEMP TABLE R (Id INTEGER PRIMARY KEY, Key TEXT NOT NULL, Type TEXT NOT NULL, Reading TEXT NOT NULL,
                     Ws TEXT NOT NULL, Romaji TEXT NOT NULL);
INSERT INTO R (Key, Type, Reading, Ws, Romaji)
SELECT Key, 'sound', Text, Ws, Romaji FROM G WHERE Ws <> 'kanji' ORDER BY Id;
INSERT INTO R (Key, Type, Reading, Ws, Romaji)
SELECT 'ja:grapheme:' || printf('%x', unicode(Kanji)), Type, Reading,
       CASE WHEN Type = 'on' THEN 'katakana' ELSE 'hiragana' END, Romaji
FROM KanjiReading ORDER BY rowid;

INSERT INTO GraphemeReading (Id, GraphemeId, ReadingTypeId, ReadingText, WritingSystemId, SortOrder)
SELECT R.Id, ci.Id, rt.Id, R.Reading, ws.Id, ROW_NUMBER() OVER (PARTITION BY R.Key ORDER BY R.Id)
FROM R JOIN ContentItem ci ON ci.StableKey = R.Key
JOIN ReadingType rt ON rt.Code = R.Type JOIN WritingSystem ws ON ws.Code = R.Ws;

INSERT INTO GraphemeReadingTransliteration (GraphemeReadingId, Text, TargetWritingSystemId, SortOrder)
SELECT Id, Romaji, (SELECT Id FROM WritingSystem WHERE Code = 'latin'), 1 FROM R;

-- Components: every distinct part becomes a component item, joined to graphemes by UnicodeSequence.
INSERT INTO ContentItem (StableKey, ItemTypeId)
SELECT 'ja:component:' || printf('%x', unicode(Part)), (SELECT Id FROM ContentItemType WHERE Code = 'component')
FROM Part GROUP BY Part ORDER BY MIN(Id);

INSERT INTO Component (ContentItemId, DisplayText, UnicodeSequence)
SELECT ci.Id, p.Part, printf('U+%04X', unicode(p.Part))
FROM (SELECT DISTINCT Part FROM Part) p JOIN ContentItem ci ON ci.StableKey = 'ja:component:' || printf('%x', unicode(p.Part));

INSERT INTO GraphemeComponent (Id, GraphemeId, ComponentId, ParentLinkId, SortOrder, Position, Depth, IsFormalRadical)
SELECT p.Id, g.Id, c.Id, p.Parent, ROW_NUMBER() OVER (PARTITION BY p.Kanji, p.Parent ORDER BY p.Id), p.Position,
       CASE WHEN p.Parent IS NULL THEN 1 ELSE 2 END, p.IsRadical
FROM Part p
JOIN ContentItem g ON g.StableKey = 'ja:grapheme:' || printf('%x', unicode(p.Kanji))
JOIN ContentItem c ON c.StableKey = 'ja:component:' || printf('%x', unicode(p.Part))
ORDER BY p.Id;

INSERT INTO Stroke (GraphemeId, StrokeOrder, PathData, StrokeType)
SELECT ci.Id, ROW_NUMBER() OVER (PARTITION BY s.Kanji ORDER BY s.rowid), s.Path, s.Type
FROM KanjiStroke s JOIN ContentItem ci ON ci.StableKey = 'ja:grapheme:' || printf('%x', unicode(s.Kanji));

-- One mnemonic picture (the packaged image of 山).
INSERT INTO Asset (Id, RelativePath, MimeType) VALUES (1, 'ContentImages/ja_grapheme_5c71.png', 'image/png');
INSERT INTO ContentItemAsset (ContentItemId, AssetId, AssetRoleId, SortOrder)
SELECT ci.Id, 1, (SELECT Id FROM AssetRole WHERE Code = 'mnemonicimage'), 0
FROM ContentItem ci WHERE ci.StableKey = 'ja:grapheme:5c71';

-- ---------------------------------------------------------------------------------------------
-- Words
-- ---------------------------------------------------------------------------------------------
INSERT INTO ContentItem (StableKey, ItemTypeId)
SELECT 'ja:lexeme:' || Romaji, (SELECT Id FROM ContentItemType WHERE Code = 'lexeme') FROM Word ORDER BY rowid;
INSERT INTO Lexeme (ContentItemId)
SELECT ci.Id FROM Word w JOIN ContentItem ci ON ci.StableKey = 'ja:lexeme:' || w.Romaji ORDER BY ci.Id;

INSERT INTO LexemeForm (LexemeId, Text, PrimaryWritingSystemId, IsPrimary, IsCommon, SortOrder)
SELECT ci.Id, f.value,
       (SELECT Id FROM WritingSystem WHERE Code =
            CASE WHEN f.value GLOB '*[㐀-鿿々]*' THEN 'kanji' WHEN f.value GLOB '*[ァ-ヺ]*' THEN 'katakana' ELSE 'hiragana' END),
       f.key = 0, NOT EXISTS (SELECT 1 FROM Uncommon u WHERE u.Romaji = w.Romaji AND u.Text = f.value), f.key
FROM Word w JOIN ContentItem ci ON ci.StableKey = 'ja:lexeme:' || w.Romaji, json_each(w.Forms) f
ORDER BY ci.Id, f.key;

INSERT INTO LexemeReading (LexemeId, ReadingText, PrimaryWritingSystemId, IsPrimary, IsCommon, SortOrder)
SELECT ci.Id, r.value,
       (SELECT Id FROM WritingSystem WHERE Code = CASE WHEN r.value GLOB '*[ァ-ヺ]*' THEN 'katakana' ELSE 'hiragana' END),
       r.key = 0, NOT EXISTS (SELECT 1 FROM Uncommon u WHERE u.Romaji = w.Romaji AND u.Text = r.value), r.key
FROM Word w JOIN ContentItem ci ON ci.StableKey = 'ja:lexeme:' || w.Romaji, json_each(w.Readings) r
ORDER BY ci.Id, r.key;

-- Links every character of a kanji form that is a kanji grapheme.
WITH RECURSIVE CharIndex (i) AS (SELECT 0 UNION ALL SELECT i + 1 FROM CharIndex WHERE i < 15)
INSERT INTO LexemeFormGrapheme (LexemeFormId, GraphemeId, Position)
SELECT lf.Id, g.ContentItemId, p.i
FROM LexemeForm lf
JOIN WritingSystem fws ON fws.Id = lf.PrimaryWritingSystemId AND fws.Code = 'kanji'
JOIN CharIndex p ON p.i < length(lf.Text)
JOIN Grapheme g ON g.Text = substr(lf.Text, p.i + 1, 1)
JOIN WritingSystem gws ON gws.Id = g.WritingSystemId AND gws.Code = 'kanji'
ORDER BY lf.Id, p.i;

CREATE TEMP TABLE S (Id INTEGER PRIMARY KEY, LexemeId INTEGER NOT NULL, Pos TEXT NOT NULL, Glosses TEXT NOT NULL);
INSERT INTO S (LexemeId, Pos, Glosses)
SELECT ci.Id, ws.Pos, ws.Glosses
FROM WordSense ws JOIN ContentItem ci ON ci.StableKey = 'ja:lexeme:' || ws.Romaji ORDER BY ws.rowid;

INSERT INTO Sense (Id, LexemeId, SortOrder)
SELECT Id, LexemeId, ROW_NUMBER() OVER (PARTITION BY LexemeId ORDER BY Id) FROM S;

INSERT INTO SenseGloss (SenseId, LanguageCode, GlossText, SortOrder)
SELECT S.Id, 'en', g.value, g.key + 1 FROM S, json_each(S.Glosses) g;

INSERT INTO SensePartOfSpeech (SenseId, PartOfSpeechId)
SELECT S.Id, pos.Id FROM S, json_each(S.Pos) p JOIN PartOfSpeech pos ON pos.Code = p.value;

INSERT INTO SenseTag (SenseId, TagId)
SELECT s.Id, (SELECT Id FROM Tag WHERE Code = 'pol')
FROM Sense s JOIN ContentItem ci ON ci.Id = s.LexemeId WHERE ci.StableKey = 'ja:lexeme:masu';

-- ---------------------------------------------------------------------------------------------
-- Phrases
-- ---------------------------------------------------------------------------------------------
INSERT INTO ContentItem (StableKey, ItemTypeId)
SELECT 'ja:phrase:travel:' || Name, (SELECT Id FROM ContentItemType WHERE Code = 'phrase') FROM TravelPhrase ORDER BY rowid;

INSERT INTO Phrase (ContentItemId, LanguageCode, ExplanationLanguageCode, WritingSystemId, PromptText, AnswerText, PronunciationText)
SELECT ci.Id, 'ja', 'en', (SELECT Id FROM WritingSystem WHERE Code = 'japanese'), p.Prompt, p.Answer, p.Pronunciation
FROM TravelPhrase p JOIN ContentItem ci ON ci.StableKey = 'ja:phrase:travel:' || p.Name;

-- ---------------------------------------------------------------------------------------------
-- English search meanings, in order (the first is primary):
--   kana: the romaji ('small ...' for small kana); kanji: Kanji.Meanings;
--   words: each gloss, with a verb's "to " dropped before the full gloss ("eat", "to eat").
-- ---------------------------------------------------------------------------------------------
CREATE TEMP TABLE M (Id INTEGER PRIMARY KEY, ItemId INTEGER NOT NULL, Text TEXT NOT NULL);
INSERT INTO M (ItemId, Text)
SELECT ci.Id, CASE WHEN G.IsSmall = 1 THEN 'small ' || G.Romaji ELSE G.Romaji END
FROM G JOIN ContentItem ci ON ci.StableKey = G.Key WHERE G.Ws <> 'kanji' ORDER BY G.Id;
INSERT INTO M (ItemId, Text)
SELECT ci.Id, m.value
FROM Kanji k JOIN ContentItem ci ON ci.StableKey = 'ja:grapheme:' || printf('%x', unicode(k.Text)), json_each(k.Meanings) m
ORDER BY k.rowid, m.key;
INSERT INTO M (ItemId, Text)
SELECT ItemId, Text FROM (
    SELECT S.LexemeId AS ItemId, S.Id AS SenseId, g.key AS GlossIndex, 0 AS Variant,
           CASE WHEN g.value LIKE 'to %' THEN substr(g.value, 4) ELSE g.value END AS Text
    FROM S, json_each(S.Glosses) g
    UNION ALL
    SELECT S.LexemeId, S.Id, g.key, 1, g.value FROM S, json_each(S.Glosses) g WHERE g.value LIKE 'to %')
ORDER BY ItemId, SenseId, GlossIndex, Variant;

INSERT INTO Meaning (Text, LanguageCode) SELECT Text, 'en' FROM M GROUP BY Text ORDER BY MIN(Id);

INSERT INTO ContentItemMeaning (ContentItemId, MeaningId, SortOrder, IsPrimary)
SELECT ItemId, MeaningId, ROW_NUMBER() OVER w, ROW_NUMBER() OVER w = 1
FROM (SELECT M.ItemId, mn.Id AS MeaningId, MIN(M.Id) AS First
      FROM M JOIN Meaning mn ON mn.Text = M.Text AND mn.LanguageCode = 'en'
      GROUP BY M.ItemId, mn.Id)
WINDOW w AS (PARTITION BY ItemId ORDER BY First);

-- ---------------------------------------------------------------------------------------------
-- Result checks: every count must be 0, or the CHECK names the failed one and the build stops.
-- ---------------------------------------------------------------------------------------------
CREATE TEMP TABLE ResultCheck (
    KanjiInFormWithoutGrapheme   INTEGER CHECK (KanjiInFormWithoutGrapheme = 0),
    WordWithoutSense             INTEGER CHECK (WordWithoutSense = 0),
    ItemWithoutOnePrimaryMeaning INTEGER CHECK (ItemWithoutOnePrimaryMeaning = 0)
);
WITH RECURSIVE n (i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 16)
INSERT INTO ResultCheck SELECT
    (SELECT COUNT(*) FROM LexemeForm lf JOIN n ON n.i <= length(lf.Text)
     WHERE substr(lf.Text, n.i, 1) GLOB '[㐀-鿿々]'
       AND NOT EXISTS (SELECT 1 FROM LexemeFormGrapheme x WHERE x.LexemeFormId = lf.Id AND x.Position = n.i - 1)),
    (SELECT COUNT(*) FROM Lexeme l WHERE NOT EXISTS (SELECT 1 FROM Sense s WHERE s.LexemeId = l.ContentItemId)),
    (SELECT COUNT(*) FROM ContentItem ci JOIN ContentItemType t ON t.Id = ci.ItemTypeId AND t.Code IN ('grapheme', 'lexeme')
     WHERE (SELECT COUNT(*) FROM ContentItemMeaning cim WHERE cim.ContentItemId = ci.Id AND cim.IsPrimary = 1) <> 1);
