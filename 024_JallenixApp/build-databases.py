#!/usr/bin/env python3
"""Builds the packaged SQLite databases in Resources/Raw from the SQL text beside them:
JallenixQuest.Core.sql -> .db, JallenixQuest.Content.ja.sql -> .db (run with the core attached, as
the app reads them) and JallenixQuest.Quests.sql -> .db. A failed build leaves no .db and exits 1.
"""

import os
import sqlite3
import sys

RAW = os.path.join(os.path.dirname(os.path.abspath(__file__)), "Resources", "Raw")


def build(name, attachments=()):
    """Runs name.sql into a temporary file and moves it to name.db, so no half-built file stays."""
    target = os.path.join(RAW, name + ".db")
    temporary = target + ".tmp"
    for path in (target, temporary):
        if os.path.exists(path):
            os.remove(path)
    connection = sqlite3.connect(temporary, isolation_level=None)
    try:
        connection.execute("PRAGMA foreign_keys = ON")
        for alias, path in attachments:
            connection.execute("ATTACH DATABASE ? AS " + alias, (path,))
        with open(os.path.join(RAW, name + ".sql"), encoding="utf-8") as file:
            connection.executescript("BEGIN;\n" + file.read() + "\nCOMMIT;")
        for alias, _ in attachments:
            connection.execute("DETACH DATABASE " + alias)
        connection.execute("VACUUM")
    finally:
        connection.close()
    os.replace(temporary, target)
    return target


try:
    core = build("JallenixQuest.Core")
    build("JallenixQuest.Content.ja", [("core", core)])
    build("JallenixQuest.Quests")
except sqlite3.Error as error:
    sys.exit(f"build-databases: {error}")
