CREATE TABLE [ob_user] (
    [userid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [username] nvarchar(50) NULL,
    [password] char(32) NULL,
    [randompassword] char(32) NULL,
    [useremail] nvarchar(50) NULL,
    [domain] nvarchar(50) NULL,
    [LoginTimes] int NULL DEFAULT 0,
    [LastLoginTime] datetime NULL,
    [LastLoginIP] varchar(15) NULL
);
