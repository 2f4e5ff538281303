-- Database U8DRP_DataBase: the business and model databases that U8DRPCommon.GetAppEntTable,
-- GetAppTable and GetModelTable read. fchrAppID is int, as the fintappid it is joined with.
create table CustomerServer (
    fchrAppID int,
    fchrDBServer varchar(100),
    fchrUser varchar(50),
    fchrPwd varchar(50),
    fbitISAction smallint
);

create table Sys_UserDataBase (
    fintappid int,
    fchrServerName varchar(100),
    fchrDatabaseName varchar(100),
    fchrDBuserName varchar(50),
    fchrDBpassword varchar(50),
    fchrOrgID varchar(50),
    fchrOrgCode varchar(50),
    fintType int,
    fbitIsEntDB smallint
);
