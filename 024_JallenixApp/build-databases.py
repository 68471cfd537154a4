#!/usr/bin/env python3
"""Builds the packaged SQLite databases from the SQL text in Resources/Raw.

    python3 build-databases.py [output-directory]

The output directory defaults to this script's Resources/Raw folder, next to the .sql files.
Each database is deleted and built afresh, so running it again gives the same files:
  JallenixQuest.Core.sql        -> JallenixQuest.Core.db
  JallenixQuest.Content.ja.sql  -> JallenixQuest.Content.ja.db  (run with the core db attached)
  JallenixQuest.Quests.sql      -> JallenixQuest.Quests.db
Afterwards every quest item key must name a content item. Any SQL error or failed check
removes the half-built file and exits with status 1. Only the standard library is used.
"""

import os
import sqlite3
import sys

SOURCE_DIRECTORY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "Resources", "Raw")
CORE = "JallenixQuest.Core"
CONTENT = "JallenixQuest.Content.ja"
QUESTS = "JallenixQuest.Quests"


class BuildError(Exception):
    pass


def remove(path):
    for candidate in (path, path + "-journal"):
        if os.path.exists(candidate):
            os.remove(candidate)


def build(name, output_directory, attachments=()):
    """Runs name.sql into a temporary file, then moves it to name.db."""
    sql_path = os.path.join(SOURCE_DIRECTORY, name + ".sql")
    target = os.path.join(output_directory, name + ".db")
    temporary = target + ".tmp"
    remove(target)
    remove(temporary)
    try:
        with open(sql_path, encoding="utf-8") as file:
            script = file.read()
        connection = sqlite3.connect(temporary, isolation_level=None)
        try:
            connection.execute("PRAGMA foreign_keys = ON")
            for alias, path in attachments:
                connection.execute("ATTACH DATABASE ? AS " + alias, (path,))
            connection.executescript("BEGIN;\n" + script + "\nCOMMIT;")
            problems = connection.execute("PRAGMA main.foreign_key_check").fetchall()
            if problems:
                raise BuildError(f"{name}: foreign key violations: {problems[:5]}")
            for alias, _ in attachments:
                connection.execute("DETACH DATABASE " + alias)
            connection.execute("VACUUM")
        finally:
            connection.close()
        os.replace(temporary, target)
    except (sqlite3.Error, OSError) as error:
        remove(temporary)
        raise BuildError(f"{name}: {error}") from error
    except BaseException:
        remove(temporary)
        raise
    return target


def check_quest_items(quests_path, content_path):
    connection = sqlite3.connect(quests_path)
    try:
        connection.execute("ATTACH DATABASE ? AS content", (content_path,))
        missing = connection.execute(
            "SELECT qi.LearningItemStableKey FROM QuestItem qi "
            "WHERE NOT EXISTS (SELECT 1 FROM content.ContentItem ci "
            "WHERE ci.StableKey = qi.LearningItemStableKey AND ci.IsActive = 1)").fetchall()
    finally:
        connection.close()
    if missing:
        remove(quests_path)
        raise BuildError("quest items without content: " + ", ".join(row[0] for row in missing[:10]))


def main(arguments):
    if len(arguments) > 1:
        print("usage: build-databases.py [output-directory]", file=sys.stderr)
        return 2
    output_directory = os.path.abspath(arguments[0] if arguments else SOURCE_DIRECTORY)
    try:
        if sqlite3.sqlite_version_info < (3, 38, 0):
            raise BuildError(f"SQLite {sqlite3.sqlite_version} is too old; 3.38 or later is needed (json_each, window functions)")
        os.makedirs(output_directory, exist_ok=True)
        core = build(CORE, output_directory)
        content = build(CONTENT, output_directory, [("core", core)])
        quests = build(QUESTS, output_directory)
        check_quest_items(quests, content)
    except BuildError as error:
        print(f"build-databases: error: {error}", file=sys.stderr)
        return 1
    print(f"build-databases: wrote {CORE}.db, {CONTENT}.db and {QUESTS}.db to {output_directory}")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
