-- Schema of a data source (<profile folder>\AcDb\<name>.accdb).
-- Off Windows the data source is an SQLite file: sqlite3 <name>.accdb < src/DataSource.sql
-- Text columns compare without case, as Access does.

-- The registered drawings (AcDbMake)
CREATE TABLE [Drawings] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [DrawingName] TEXT COLLATE NOCASE);

-- The link table: one row per block attribute and database column ("database!table!column")
CREATE TABLE [DBLinks] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [BlockName] TEXT COLLATE NOCASE,
    [AttributeTag] TEXT COLLATE NOCASE, [DBConnection] TEXT COLLATE NOCASE, [Direction] TEXT COLLATE NOCASE);

-- The drawing table: the block references of each drawing
CREATE TABLE [DrawingBlocks] ([Drawing] TEXT COLLATE NOCASE, [Handle] TEXT COLLATE NOCASE, [BlockName] TEXT COLLATE NOCASE,
    [ParentBlock] TEXT COLLATE NOCASE, [ParentHandle] TEXT COLLATE NOCASE);

-- The block library: the layer and the drawing file of each block that AcDbInsert may insert
CREATE TABLE [BlockLibrary] ([BlockName] TEXT COLLATE NOCASE, [Layer] TEXT, [DrawingFile] TEXT);

-- Each mapped block table, in any database file of the folder, has these columns and the
-- attribute columns; ParentBlock and ParentHandle are added when missing. For example:
-- CREATE TABLE [Valves] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [BlockName] TEXT COLLATE NOCASE,
--     [Handle] TEXT COLLATE NOCASE, [Drawing] TEXT COLLATE NOCASE, [TAG] TEXT, [SIZE] TEXT);
