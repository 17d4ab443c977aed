-- Seed of the application database "sam" that the SQL Server stand-in holds.
CREATE TABLE Users (UserID TEXT PRIMARY KEY, FirstName TEXT, LastName TEXT, DisplayName TEXT,
    Email TEXT, DomainUserName TEXT, Type INTEGER, City TEXT, Country TEXT, Roles INTEGER,
    PolicyID INTEGER);
CREATE TABLE UserToRoles (UserID TEXT, RoleID INTEGER);
-- The stored procedures: each is the query that runs with the call's parameters.
CREATE TABLE Procedures (Name TEXT PRIMARY KEY, Body TEXT);
INSERT INTO Procedures VALUES ('usp_dae_searchusers',
    'SELECT UserID, Type AS TypeInt, DisplayName FROM Users
     WHERE instr('','' || @p_chrTypes || '','', '','' || Type || '','') > 0 ORDER BY UserID');
INSERT INTO Users VALUES
    ('Sales', '', '', 'Sales', '', '', 1, '', '', 3, 1),
    ('Marketing', '', '', 'Marketing', '', '', 1, '', '', 5, 2),
    ('Finance', '', '', 'Finance', '', '', 2, '', '', 7, 3),
    ('Legacy Group', '', '', 'Legacy Group', '', '', 1, '', '', 1, 1),
    ('Domain Admins', '', '', 'Domain Admins', '', '', 1, '', '', 255, 1),
    ('Administrators', '', '', 'Administrators', '', '', 1, '', '', 255, 1),
    ('Builtin\Administrators', '', '', 'Builtin\Administrators', '', '', 1, '', '', 255, 1),
    ('jdoe@corp.test', 'John', 'Doe', 'Doe, John', 'jdoe@corp.test', 'CORP:jdoe', 0, '', '', 1, 1);
INSERT INTO UserToRoles VALUES ('Sales', 1), ('Marketing', 2), ('Marketing', 3);
