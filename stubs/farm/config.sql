-- Sample farm for the SharePoint stand-in: its configuration database. SiteMap as SharePoint keeps it;
-- WebApplications and ContentDatabases are the stand-in's own tables for what SharePoint keeps in its
-- object store. A relative Data Source is taken from this database's folder.
CREATE TABLE WebApplications (Id TEXT PRIMARY KEY, Name TEXT, Url TEXT);
CREATE TABLE ContentDatabases (Id TEXT PRIMARY KEY, WebApplicationId TEXT, ConnectionString TEXT);
CREATE TABLE SiteMap (Id TEXT PRIMARY KEY, ApplicationId TEXT, DatabaseId TEXT, Path TEXT);

INSERT INTO WebApplications VALUES ('1A000000-0000-0000-0000-000000000001', 'Intranet', 'http://localhost/');
INSERT INTO ContentDatabases VALUES
  ('DB000000-0000-0000-0000-000000000001', '1A000000-0000-0000-0000-000000000001', 'Data Source=content1.db'),
  ('DB000000-0000-0000-0000-000000000002', '1A000000-0000-0000-0000-000000000001', 'Data Source=content2.db');
INSERT INTO SiteMap VALUES
  ('5C000000-0000-0000-0000-000000000001', '1A000000-0000-0000-0000-000000000001', 'DB000000-0000-0000-0000-000000000001', '/'),
  ('5C000000-0000-0000-0000-000000000002', '1A000000-0000-0000-0000-000000000001', 'DB000000-0000-0000-0000-000000000002', '/sites/team');
