-- The model database's views that U8DRPCommon.GetTempViewTable_User and GetTempViewTable read.
create table ReceiptView (
    fchrViewID varchar(50),
    fchrDBName varchar(100),
    fchrSql varchar(4000),
    fchrWhere varchar(1000),
    fchrReceiptID varchar(50)
);

create table User_ViewProperty (
    fchrViewID varchar(50)
);

create table User_ReceiptView (
    fchrViewID varchar(50),
    fchrDBName varchar(100),
    fchrSQL varchar(4000),
    fchrWhere varchar(1000),
    fchrReceiptID varchar(50)
);
go

create view vw_U8DRP_ViewProperty as
select fchrViewID from User_ViewProperty;
go

create view vw_U8DRP_ReceiptView as
select fchrViewID, fchrDBName, fchrSql, fchrWhere, fchrReceiptID from ReceiptView;
go
