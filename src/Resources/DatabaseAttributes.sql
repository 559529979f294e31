-- Attributes of the server and the session, one row read by column name:
-- Version, ProductVersion, ProductEdition, PatchLevel, User (login, then database user),
-- Session (smallint session id), ServerName, HostName, and from column 8 on the operating system:
-- Platform, Distribution, Release where sys.dm_os_host_info exists, else Windows, SKU, SPLevel.
SET NOCOUNT ON;
IF OBJECT_ID(N'sys.dm_os_host_info') IS NOT NULL
    EXEC (N'SELECT @@VERSION AS Version,
       CAST(SERVERPROPERTY(''ProductVersion'') AS nvarchar(128)) AS ProductVersion,
       CAST(SERVERPROPERTY(''Edition'') AS nvarchar(128)) AS ProductEdition,
       CAST(SERVERPROPERTY(''ProductLevel'') AS nvarchar(128)) AS PatchLevel,
       SUSER_SNAME() + N'', '' + USER_NAME() AS [User],
       CAST(@@SPID AS smallint) AS Session,
       @@SERVERNAME AS ServerName,
       CAST(SERVERPROPERTY(''MachineName'') AS nvarchar(128)) AS HostName,
       h.host_platform AS Platform,
       h.host_distribution AS Distribution,
       h.host_release AS Release
FROM sys.dm_os_host_info h;');
ELSE
    EXEC (N'SELECT @@VERSION AS Version,
       CAST(SERVERPROPERTY(''ProductVersion'') AS nvarchar(128)) AS ProductVersion,
       CAST(SERVERPROPERTY(''Edition'') AS nvarchar(128)) AS ProductEdition,
       CAST(SERVERPROPERTY(''ProductLevel'') AS nvarchar(128)) AS PatchLevel,
       SUSER_SNAME() + N'', '' + USER_NAME() AS [User],
       CAST(@@SPID AS smallint) AS Session,
       @@SERVERNAME AS ServerName,
       CAST(SERVERPROPERTY(''MachineName'') AS nvarchar(128)) AS HostName,
       w.windows_release AS Windows,
       w.windows_sku AS SKU,
       w.windows_service_pack_level AS SPLevel
FROM sys.dm_os_windows_info w;');
