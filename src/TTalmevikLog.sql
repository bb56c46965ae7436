CREATE TABLE TABAKILOG (
    CreatedDate datetime,
    AppName varchar(50),
    UserName varchar(50),
    Action varchar(20),
    Message varchar(max),
    ObjectType varchar(50),
    ObjectKey varchar(50)
)
GO
CREATE VIEW TTalmevikLog AS SELECT * FROM TABAKILOG
GO
