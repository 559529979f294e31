-- Stores a system value of the SQL Server provider: @Key = the SysValId name, @Value = the value;
-- a NULL value removes the key. The store master.dbo.CYRIVO_SysVal is created when missing.
SET NOCOUNT ON;
IF OBJECT_ID(N'master.dbo.CYRIVO_SysVal', N'U') IS NULL
    CREATE TABLE master.dbo.CYRIVO_SysVal (
        SQL_KEY nvarchar(32) NOT NULL PRIMARY KEY,
        SQL_VALUE nvarchar(max) NULL
    );
IF @Value IS NULL
    DELETE FROM master.dbo.CYRIVO_SysVal WHERE SQL_KEY = @Key;
ELSE IF EXISTS (SELECT 1 FROM master.dbo.CYRIVO_SysVal WHERE SQL_KEY = @Key)
    UPDATE master.dbo.CYRIVO_SysVal SET SQL_VALUE = @Value WHERE SQL_KEY = @Key;
ELSE
    INSERT INTO master.dbo.CYRIVO_SysVal (SQL_KEY, SQL_VALUE) VALUES (@Key, @Value);
