-- appDb: admin users, their access to companies and their login attempts (NorreRioAppDbDAL, 010).
-- PostgreSQL 15, loaded into the database "appdb". Identifiers are unquoted (case-insensitive names).
-- E-mail addresses are citext, so they compare case-insensitively as under SQL Server's CI collation.
CREATE EXTENSION IF NOT EXISTS citext;

-- Companies; access to a company counts for the companies with the same parent.
CREATE TABLE Company (
    CompanyID     int PRIMARY KEY,
    ParentCompany int,
    CompanyName   varchar(200) NOT NULL
);

-- No CompanyID column here: the access query names CompanyID unqualified.
CREATE TABLE WellatoAdmin_Users (
    UserId    serial PRIMARY KEY,
    Email     citext NOT NULL UNIQUE,
    FirstName varchar(100),
    LastName  varchar(100),
    ActiveYN  char(1) NOT NULL DEFAULT 'Y'
);

-- One row per user and item; CompanyID is a comma-separated list of company ids.
CREATE TABLE Users_norreRio_Access_Control (
    PK_Access serial PRIMARY KEY,
    UserID    int NOT NULL REFERENCES WellatoAdmin_Users,
    Item      varchar(100) NOT NULL,
    CompanyID varchar(1000) NOT NULL,
    AccessYN  boolean NOT NULL DEFAULT true,
    UNIQUE (UserID, Item)
);

CREATE TABLE norreRio_L_LoginResultCode (
    Id         int PRIMARY KEY,
    ResultCode varchar(50) NOT NULL UNIQUE,
    Comment    varchar(200)
);

CREATE TABLE WellatoAdmin_Users_LoginAttempts (
    PK_LoginAttempt  serial PRIMARY KEY,
    Email            citext,
    UserId           int,
    AttemptTimeStamp timestamp NOT NULL,
    AttemptIPAddress varchar(50),
    ResultCode       int NOT NULL REFERENCES norreRio_L_LoginResultCode
);

INSERT INTO norreRio_L_LoginResultCode (Id, ResultCode, Comment) VALUES
    (1, 'SUCCESS', 'Signed in'),
    (2, 'DEACTIVATE', 'No access to eNgage for this company, or the user is deactivated');

-- The agents of the sign-in stand-in (stubs/OktaServer/users.json): agent1 may use eNgage for companies 2 and 3
-- (both under company 1), agent2 has no access.
INSERT INTO Company (CompanyID, ParentCompany, CompanyName) VALUES
    (1, NULL, 'Wellato'),
    (2, 1, 'Wellato Hotels East'),
    (3, 1, 'Wellato Hotels West');
INSERT INTO WellatoAdmin_Users (Email, FirstName, LastName, ActiveYN) VALUES
    ('agent1@wellato.example', 'Avery', 'Agent', 'Y'),
    ('agent2@wellato.example', 'Blake', 'Agent', 'Y');
INSERT INTO Users_norreRio_Access_Control (UserID, Item, CompanyID, AccessYN) VALUES
    (1, 'eNgage Access', '2,3', true);
