-- The object and column catalogue that clsSystemObjects reads, for one language (tag CN:
-- objectCN, CNName, CNGroup). status is compared with =1; the true/false flags are read as text.
create table systemobjects (
    ID int primary key,
    objectCN varchar(100),
    tablename varchar(100),
    baseTable varchar(100),
    PK varchar(100),
    HaveCompanyCode boolean
);

create table systemcolumns (
    ID int primary key,
    objectID int,
    columnName varchar(100),
    groupTag int,
    orderNO int,
    datatype char(1),
    length int,
    scale int,
    canBeNull boolean,
    isFilterKey boolean,
    samplingString varchar(100),
    securityLevel int,
    accessControl boolean,
    settled boolean,
    status int,
    isKey boolean,
    editable boolean,
    foreignKey varchar(100),
    foreignField varchar(100),
    fieldAlias varchar(100),
    foreignTable varchar(100),
    tableAlias varchar(100),
    parentKey varchar(100),
    joinString varchar(200),
    typeID int,
    rules varchar(200),
    expression varchar(200),
    CNName varchar(100),
    CNGroup varchar(100),
    gridColumnWidth int
);
