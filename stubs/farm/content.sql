-- Sample farm for the SharePoint stand-in: the tables of a content database, with just the columns
-- that SqlUtil's queries and the stand-in read. Guids are upper-case text; DeleteTransactionId is
-- X'' for a row that isn't deleted. content1.sql and content2.sql add the rows.
CREATE TABLE Sites (Id TEXT PRIMARY KEY);
CREATE TABLE Webs (Id TEXT PRIMARY KEY, SiteId TEXT, ParentWebId TEXT, FullUrl TEXT, Title TEXT);
CREATE TABLE AllDocs (Id TEXT, SiteId TEXT, WebId TEXT, DirName TEXT, LeafName TEXT, Type INTEGER, Level INTEGER,
  IsCurrentVersion INTEGER, UIVersion INTEGER, DocFlags INTEGER, Size INTEGER, TimeLastModified TEXT,
  SetupPathVersion INTEGER, SetupPath TEXT, SetupPathUser TEXT, DeleteTransactionId BLOB);
CREATE TABLE AllDocVersions (Id TEXT, SiteId TEXT, Version INTEGER, TimeCreated TEXT, DocFlags INTEGER, Size INTEGER,
  DeleteTransactionId BLOB, Content BLOB);
CREATE TABLE AllDocStreams (Id TEXT, Level INTEGER, Content BLOB);
CREATE TABLE AllUserData (tp_SiteId TEXT, tp_DirName TEXT, tp_LeafName TEXT, tp_UIVersion INTEGER, tp_Editor INTEGER);
CREATE TABLE UserInfo (tp_SiteID TEXT, tp_ID INTEGER, tp_Login TEXT, tp_SystemID BLOB, tp_DomainGroup INTEGER);
CREATE TABLE WebMembers (WebId TEXT, UserId INTEGER);
