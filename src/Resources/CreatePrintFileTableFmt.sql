-- Creates the table of a print file.
-- Format arguments: 0 schema, 1 table, 2 size of the Attributes column (256 or 768).
-- CyrivoPrintFile holds the layout version, Attributes the print creation attributes and
-- FileDef the print file's definition.
CREATE TABLE [{0}].[{1}] (
    CyrivoPrintFile int NOT NULL,
    Attributes varbinary({2}) NULL,
    FileDef varbinary(max) NULL
);
