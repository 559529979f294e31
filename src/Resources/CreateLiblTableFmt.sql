-- Creates the library list table in master. Format argument 0: the table's name.
-- LibType: S system, U user, Q QTEMP, M multi-member setting; LibSequence keeps the list order.
CREATE TABLE master.dbo.[{0}] (
    LiblName sysname NOT NULL,
    LibType nchar(1) NOT NULL,
    LibSequence int NOT NULL
);
