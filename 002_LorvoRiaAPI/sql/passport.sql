CREATE TABLE [Passport_user] (
    [userid] uniqueidentifier NOT NULL PRIMARY KEY,
    [username] nvarchar(50) NULL,
    [userpassword] char(32) NULL,
    [userpassword16] char(16) NULL,
    [useremail] nvarchar(50) NULL,
    [regip] varchar(15) NULL,
    [regdate] datetime NULL,
    [lastlogintime] datetime NULL,
    [lastloginip] nvarchar(50) NULL,
    [randompassword] char(32) NULL,
    [uc_userid] int NULL
);

CREATE TABLE [Passport_app] (
    [appid] int NOT NULL PRIMARY KEY,
    [appname] nvarchar(50) NULL,
    [appurl] nvarchar(200) NULL,
    [appkey] nvarchar(50) NULL,
    [apptype] int NULL,
    [appurlpath] nvarchar(100) NULL
);

CREATE TABLE [Passport_applog] (
    [pkid] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [getdata] nvarchar(2000) NULL,
    [postdata] nvarchar(2000) NULL,
    [appstate] int NULL DEFAULT 0,
    [appid] int NULL,
    [timespan] nvarchar(50) NULL
);
