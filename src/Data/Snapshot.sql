-- The snapshot database (Telmetra.db): the folders and files of one backup.
-- Times are Windows file times (UTC). SecOffset and SecLength place an item's security
-- descriptor in the backup's security tank.
CREATE TABLE Folders (
    Path TEXT PRIMARY KEY,      -- with the trailing backslash: C:\Users\
    CreationTime INTEGER NOT NULL,
    LastAccessTime INTEGER NOT NULL,
    LastWriteTime INTEGER NOT NULL,
    SecOffset INTEGER NOT NULL,
    SecLength INTEGER NOT NULL
);

CREATE TABLE Files (
    Path TEXT NOT NULL,         -- its folder without the trailing backslash: C:\Users, the root C:\
    Name TEXT NOT NULL,
    Size INTEGER NOT NULL,
    Hash TEXT NOT NULL,         -- lower-case hex
    SecOffset INTEGER NOT NULL,
    SecLength INTEGER NOT NULL
);
