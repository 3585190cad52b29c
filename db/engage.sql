-- Engage (connection strings PromptDB and engage): groups, rule sets, rules and prompts of the prompt service,
-- guests' responses, special requests, search history, client timings, banner/home/temp-table configuration.
-- Read and written by EngageDAL. PostgreSQL 15, loaded into the database "engage".
-- Identifiers are unquoted, so they fold to lower case and match the DAL's names in any case.
-- Stored procedures are PL/pgSQL functions: parameters without '@', inputs DEFAULT NULL, OUTPUT as INOUT,
-- result sets as OUT refcursor rs1..rsN, the rows affected that callers test as OUT _rowcount
-- (see the SQL stand-in contract). Column types follow the readers' casts: int -> INT, boolean -> BIT,
-- timestamp -> DATETIME, varchar/text -> NVARCHAR, uuid -> UNIQUEIDENTIFIER, float8 -> FLOAT.

-- Groups form a tree (ParentGroup NULL = top level). The NOT NULL text columns are cast without a null check.
CREATE TABLE Groups (
    PK_Group          serial PRIMARY KEY,
    ParentGroup       int,
    Name              varchar(200) NOT NULL,
    Description       text,
    Active            boolean NOT NULL DEFAULT true,
    CustomerName      varchar(200) NOT NULL DEFAULT '',
    WellatoPropertyId varchar(50),
    HotelName         varchar(200) NOT NULL DEFAULT '',
    LocationId        varchar(50) NOT NULL DEFAULT '',
    Category          varchar(50) NOT NULL DEFAULT '',
    DateFormat        varchar(50),
    Brand             varchar(100),
    CenAdminCompanyID varchar(50),
    DateCreated       timestamp NOT NULL DEFAULT localtimestamp,
    LastUpdated       timestamp NOT NULL DEFAULT localtimestamp
);
CREATE INDEX ix_groups_parent ON Groups (ParentGroup);

-- Prompts: what a rule shows the agent. DisplayType and ResponseType hold enum names.
CREATE TABLE Prompts (
    PK_Prompt           serial PRIMARY KEY,
    Text                text NOT NULL,
    DisplayType         varchar(50) NOT NULL DEFAULT 'Message',
    ResponseType        varchar(50) NOT NULL DEFAULT 'None',
    ResponseTitle       varchar(200),
    Collects            varchar(100),
    BarDelimitedOptions text,
    Validator           text,
    Author              varchar(100),
    DateCreated         timestamp NOT NULL DEFAULT localtimestamp,
    LastUpdated         timestamp NOT NULL DEFAULT localtimestamp,
    Metadata            text
);

CREATE TABLE RuleSets (
    PK_RuleSet  serial PRIMARY KEY,
    FK_Group    int NOT NULL,
    Name        varchar(200) NOT NULL,
    Priority    int NOT NULL DEFAULT 0,
    Category    varchar(100) NOT NULL DEFAULT '',
    Active      boolean NOT NULL DEFAULT true,
    DateCreated timestamp NOT NULL DEFAULT localtimestamp,
    LastUpdated timestamp NOT NULL DEFAULT localtimestamp
);
CREATE INDEX ix_rulesets_group ON RuleSets (FK_Group);

-- Rules: a parse tree (XML text) that shows a prompt. Its columns come first in "Rules join Prompts".
CREATE TABLE Rules (
    PK_Rule     serial PRIMARY KEY,
    FK_RuleSet  int NOT NULL,
    FK_Prompt   int NOT NULL,
    Name        varchar(200) NOT NULL,
    ParseTree   text NOT NULL,
    Priority    int NOT NULL DEFAULT 0,
    Active      boolean NOT NULL DEFAULT true,
    DateCreated timestamp NOT NULL DEFAULT localtimestamp,
    LastUpdated timestamp NOT NULL DEFAULT localtimestamp
);
CREATE INDEX ix_rules_ruleset ON Rules (FK_RuleSet);

-- The time rule data last changed, kept by statement triggers; the prompt service rebuilds its rule assembly
-- when this is later than its last build (also after deletes).
CREATE TABLE DBUpdate (LastUpdated timestamp NOT NULL);
INSERT INTO DBUpdate VALUES (localtimestamp);

CREATE FUNCTION touch_dbupdate() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    UPDATE DBUpdate SET LastUpdated = clock_timestamp()::timestamp;
    RETURN NULL;
END $$;
CREATE TRIGGER groups_changed AFTER INSERT OR UPDATE OR DELETE ON Groups FOR EACH STATEMENT EXECUTE FUNCTION touch_dbupdate();
CREATE TRIGGER prompts_changed AFTER INSERT OR UPDATE OR DELETE ON Prompts FOR EACH STATEMENT EXECUTE FUNCTION touch_dbupdate();
CREATE TRIGGER rulesets_changed AFTER INSERT OR UPDATE OR DELETE ON RuleSets FOR EACH STATEMENT EXECUTE FUNCTION touch_dbupdate();
CREATE TRIGGER rules_changed AFTER INSERT OR UPDATE OR DELETE ON Rules FOR EACH STATEMENT EXECUTE FUNCTION touch_dbupdate();

CREATE VIEW v_LastDBUpdate AS SELECT LastUpdated FROM DBUpdate;

-- A guest's latest answer and reaction to a prompt (one row per prompt, guest and group).
CREATE TABLE Responses (
    PK_Response      serial PRIMARY KEY,
    FK_Prompt        int NOT NULL,
    FK_Group         int,
    PromptText       text,
    WellatoProfileId varchar(50),
    PMSProfileId     varchar(50),
    Reaction         varchar(20) NOT NULL DEFAULT 'Skipped',
    Response         text,
    ProfileSource    varchar(50),
    SSOUserId        varchar(100),
    DateCreated      timestamp NOT NULL DEFAULT localtimestamp,
    LastUpdated      timestamp NOT NULL DEFAULT localtimestamp,
    SyncDate         timestamp
);
CREATE INDEX ix_responses_prompt_profile ON Responses (FK_Prompt, WellatoProfileId);
CREATE INDEX ix_responses_group ON Responses (FK_Group);

-- Special requests and their options; the log keeps every change, the latest entry per name wins.
CREATE TABLE SpecialRequests (
    PK_SpecialRequest serial PRIMARY KEY,
    Name              varchar(100) NOT NULL UNIQUE,
    Category          varchar(100) NOT NULL,
    SubCategory       varchar(100),
    UiType            varchar(50) NOT NULL,
    Active            boolean NOT NULL DEFAULT true
);

CREATE TABLE SpecialRequestOptions (
    PK_SpecialRequestOption serial PRIMARY KEY,
    FK_SpecialRequest       int NOT NULL,
    RequestType             varchar(50) NOT NULL,
    RequestCode             varchar(50) NOT NULL,
    RequestComments         text,
    Active                  boolean NOT NULL DEFAULT true,
    LastUpdated             timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE SpecialRequestLog (
    PK_SpecialRequestLog      serial PRIMARY KEY,
    FK_SpecialRequest         int,
    FK_SpecialRequestOption   int,
    SpecialRequestName        varchar(100),
    SpecialRequestCategory    varchar(100),
    SpecialRequestSubCategory varchar(100),
    RequestType               varchar(50),
    RequestCode               varchar(50),
    ProfileId                 int,
    WellatoPropertyId         varchar(50),
    GroupId                   int,
    OriginalRequestType       varchar(50),
    OriginalRequestCode       varchar(50),
    OriginalSource            varchar(50),
    UserId                    varchar(100),
    LastUpdated               timestamp NOT NULL DEFAULT localtimestamp
);
CREATE INDEX ix_specialrequestlog_profile ON SpecialRequestLog (ProfileId, SpecialRequestName);

-- Guest searches and triggers; SearchTime in milliseconds.
CREATE TABLE SearchHistory (
    PK_SearchHistory        serial PRIMARY KEY,
    SSOUserId               varchar(100),
    SearchType              varchar(50),
    SubscriptionIdentifier1 varchar(100),
    SubscriptionIdentifier2 varchar(100),
    SearchGroupId           int,
    SearchId1               varchar(200),
    SearchId2               varchar(200),
    SearchId3               varchar(200),
    ResultCount             int,
    ProfileId               int,
    FirstName               varchar(100),
    LastName                varchar(100),
    RecordType              varchar(50),
    SearchTime              bigint,
    RequestOrigin           varchar(100),
    SSOSessionId            uuid,
    TimeReceived            timestamp NOT NULL DEFAULT localtimestamp
);
CREATE INDEX ix_searchhistory_time ON SearchHistory (TimeReceived);

-- Page timings reported by the agent's browser, tied to a search history row.
CREATE TABLE ClientTimings (
    PK_ClientTiming serial PRIMARY KEY,
    Status          varchar(50),
    URL             text,
    Payload         text,
    UserId          varchar(100),
    TimeSpent       float8,
    Browser         varchar(100),
    OS              varchar(100),
    UserAgent       text,
    BrowserVersion  varchar(50),
    FK_History      int,
    ScreenHeight    int,
    ScreenWidth     int,
    WindowHeight    int,
    WindowWidth     int,
    ErrorCode       int,
    ErrorMessage    text,
    IPAddress       varchar(50),
    Header          text,
    TimeReceived    timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE CacheComparison (
    PK_CacheComparison serial PRIMARY KEY,
    Passed             boolean,
    ComparisonDate     timestamp,
    ProfileId          varchar(50),
    CacheData          text,
    GuestRequestData   text,
    CacheDate          timestamp,
    CacheTime          int,
    GuestRequestTime   int
);

-- Banner counters of a group: Sql is a scalar query run on the norreRio database (T-SQL, with @guestId, @propId,
-- @startDate, @groupBrand and the temp table named by FK_TempTableName).
CREATE TABLE BannerConfigs (
    PK_Banner        serial PRIMARY KEY,
    Fk_group         int NOT NULL,
    Label            varchar(100) NOT NULL,
    Icon             varchar(100),
    Html             text,
    Sql              text NOT NULL,
    FK_TempTableName varchar(100),
    Color            varchar(50),
    ToolTip          varchar(200),
    Priority         int NOT NULL DEFAULT 0
);

-- Temp tables the banner counters share: the query creates #@@tmptable on the norreRio database.
CREATE TABLE TempTableConfiguration (
    TableName            varchar(100) PRIMARY KEY,
    TableGenerationQuery text NOT NULL
);

-- Home page counters: CountQuery/ConditionalCountQuery are WHERE conditions over d_customer_stay s, d_customer c and
-- PMS_PROFILE_MAPPING ppm (T-SQL, with @startDate, @wellatoPropertyId, &HasStayDuringDate, &HasStayAtProperty).
-- Name becomes a column alias, so it is unique and has no quote.
CREATE TABLE HomeConfigs (
    PK_Home               serial PRIMARY KEY,
    CountQuery            text NOT NULL,
    ConditionalCountQuery text,
    StayStatus            varchar(50),
    Name                  varchar(100) NOT NULL UNIQUE CHECK (Name NOT LIKE '%''%'),
    Icon                  varchar(100),
    ConditionalLabel      varchar(100),
    ToolTip               varchar(200),
    Author                varchar(100)
);

-- ---- Stored procedures ----

CREATE FUNCTION usp_GetBannerConfigs(id int DEFAULT NULL, OUT rs1 refcursor) LANGUAGE plpgsql AS $$
BEGIN
    OPEN rs1 FOR
        SELECT b.PK_Banner, b.Fk_group, b.Label, b.Icon, b.Html, b.Sql, b.FK_TempTableName, b.Color, b.ToolTip, b.Priority
        FROM BannerConfigs b WHERE b.Fk_group = usp_GetBannerConfigs.id ORDER BY b.Priority;
END $$;

CREATE FUNCTION usp_GetHomeConfigs(OUT rs1 refcursor) LANGUAGE plpgsql AS $$
BEGIN
    OPEN rs1 FOR
        SELECT PK_Home, CountQuery, ConditionalCountQuery, StayStatus, Name, Icon, ConditionalLabel, ToolTip, Author
        FROM HomeConfigs ORDER BY PK_Home;
END $$;

-- One log entry per option; an omitted option id means "not selected".
CREATE FUNCTION usp_AddSpecialRequestUpdate(
    FK_SpecialRequest int DEFAULT NULL, FK_SpecialRequestOption int DEFAULT NULL,
    SpecialRequestName varchar DEFAULT NULL, SpecialRequestCategory varchar DEFAULT NULL,
    SpecialRequestSubCategory varchar DEFAULT NULL, RequestType varchar DEFAULT NULL, RequestCode varchar DEFAULT NULL,
    ProfileId varchar DEFAULT NULL, WellatoPropertyId varchar DEFAULT NULL, GroupId int DEFAULT NULL,
    OriginalRequestType varchar DEFAULT NULL, OriginalRequestCode varchar DEFAULT NULL, OriginalSource varchar DEFAULT NULL,
    UserId varchar DEFAULT NULL, OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO SpecialRequestLog (FK_SpecialRequest, FK_SpecialRequestOption, SpecialRequestName, SpecialRequestCategory,
        SpecialRequestSubCategory, RequestType, RequestCode, ProfileId, WellatoPropertyId, GroupId,
        OriginalRequestType, OriginalRequestCode, OriginalSource, UserId)
    VALUES ($1, $2, $3, $4, $5, $6, $7, NULLIF(trim($8), '')::int, $9, $10, $11, $12, $13, $14);
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

-- Records a guest's answer: updates the row of this prompt, guest and group, or adds one. @id = its PK_Response.
CREATE FUNCTION usp_SetResponse(
    promptId int DEFAULT NULL, promptText text DEFAULT NULL, wellatoProfileId varchar DEFAULT NULL,
    pmsProfileId varchar DEFAULT NULL, reaction varchar DEFAULT 'Skipped', response text DEFAULT NULL,
    profileSource varchar DEFAULT NULL, ssoUserId varchar DEFAULT NULL, INOUT id int DEFAULT NULL,
    groupId int DEFAULT NULL, OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE Responses r SET PromptText = $2, PMSProfileId = $4, Reaction = coalesce($5, 'Skipped'), Response = $6,
           ProfileSource = $7, SSOUserId = $8, LastUpdated = localtimestamp
     WHERE r.FK_Prompt = $1 AND r.WellatoProfileId IS NOT DISTINCT FROM $3 AND r.FK_Group IS NOT DISTINCT FROM $10
    RETURNING r.PK_Response INTO id;
    IF id IS NULL THEN
        INSERT INTO Responses (FK_Prompt, FK_Group, PromptText, WellatoProfileId, PMSProfileId, Reaction, Response,
                               ProfileSource, SSOUserId)
        VALUES ($1, $10, $2, $3, $4, coalesce($5, 'Skipped'), $6, $7, $8)
        RETURNING PK_Response INTO id;
    END IF;
    _rowcount := 1;
END $$;

-- Moves rule @Id within its rule set from @OldPriority to @Priority, shifting the rules in between.
CREATE FUNCTION usp_UpdateRulePriority(FKRuleSet int DEFAULT NULL, Id int DEFAULT NULL, Priority int DEFAULT NULL,
    OldPriority int DEFAULT NULL, OUT _rowcount int) LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    IF $3 < $4 THEN
        UPDATE Rules r SET Priority = r.Priority + 1, LastUpdated = localtimestamp
         WHERE r.FK_RuleSet = $1 AND r.PK_Rule <> $2 AND r.Priority >= $3 AND r.Priority < $4;
    ELSE
        UPDATE Rules r SET Priority = r.Priority - 1, LastUpdated = localtimestamp
         WHERE r.FK_RuleSet = $1 AND r.PK_Rule <> $2 AND r.Priority <= $3 AND r.Priority > $4;
    END IF;
    GET DIAGNOSTICS n = ROW_COUNT;
    UPDATE Rules r SET Priority = $3, LastUpdated = localtimestamp WHERE r.PK_Rule = $2;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
    _rowcount := _rowcount + n;
END $$;

-- Adds @modifier to every rule priority >= @Priority.
CREATE FUNCTION usp_UpdateRulePriorities(Priority int DEFAULT NULL, modifier int DEFAULT NULL, OUT _rowcount int)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE Rules r SET Priority = r.Priority + $2, LastUpdated = localtimestamp WHERE r.Priority >= $1;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

-- A new prompt and a new rule showing it, last in its rule set. @id = the new PK_Rule.
CREATE FUNCTION usp_CreateRule(INOUT status varchar DEFAULT NULL, INOUT id int DEFAULT NULL,
    PromptText text DEFAULT NULL, DisplayType varchar DEFAULT 'Message', ResponseType varchar DEFAULT 'None',
    ResponseTitle varchar DEFAULT NULL, FKRuleSet int DEFAULT NULL, Name varchar DEFAULT NULL,
    ParseTree text DEFAULT NULL, Active boolean DEFAULT true, OUT _rowcount int) LANGUAGE plpgsql AS $$
DECLARE prompt int;
BEGIN
    INSERT INTO Prompts (Text, DisplayType, ResponseType, ResponseTitle)
    VALUES ($3, coalesce($4, 'Message'), coalesce($5, 'None'), $6) RETURNING PK_Prompt INTO prompt;
    INSERT INTO Rules (FK_RuleSet, FK_Prompt, Name, ParseTree, Priority, Active)
    VALUES ($7, prompt, $8, $9, (SELECT coalesce(max(r.Priority), 0) + 1 FROM Rules r WHERE r.FK_RuleSet = $7),
            coalesce($10, true))
    RETURNING PK_Rule INTO id;
    status := 'Created';
    _rowcount := 2;
END $$;

-- Updates rule @id and its prompt @FKPrompt.
CREATE FUNCTION usp_UpdateRule(id int DEFAULT NULL, FKPrompt int DEFAULT NULL, FKRuleSet int DEFAULT NULL,
    Name varchar DEFAULT NULL, ParseTree text DEFAULT NULL, Priority int DEFAULT NULL, Active boolean DEFAULT NULL,
    PromptText text DEFAULT NULL, DisplayType varchar DEFAULT NULL, ResponseType varchar DEFAULT NULL,
    ResponseTitle varchar DEFAULT NULL, OUT _rowcount int) LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    UPDATE Rules r SET FK_RuleSet = coalesce($3, r.FK_RuleSet), Name = coalesce($4, r.Name),
           ParseTree = coalesce($5, r.ParseTree), Priority = coalesce($6, r.Priority), Active = coalesce($7, r.Active),
           LastUpdated = localtimestamp
     WHERE r.PK_Rule = $1;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
    UPDATE Prompts p SET Text = coalesce($8, p.Text), DisplayType = coalesce($9, p.DisplayType),
           ResponseType = coalesce($10, p.ResponseType), ResponseTitle = $11, LastUpdated = localtimestamp
     WHERE p.PK_Prompt = $2;
    GET DIAGNOSTICS n = ROW_COUNT;
    _rowcount := _rowcount + n;
END $$;

CREATE FUNCTION usp_CreateRuleSet(INOUT status varchar DEFAULT NULL, INOUT id int DEFAULT NULL,
    FKGroup int DEFAULT NULL, Name varchar DEFAULT NULL, Category varchar DEFAULT '', Priority int DEFAULT 0,
    Active boolean DEFAULT true, OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO RuleSets (FK_Group, Name, Category, Priority, Active)
    VALUES ($3, $4, coalesce($5, ''), coalesce($6, 0), coalesce($7, true))
    RETURNING PK_RuleSet INTO id;
    status := 'Created';
    _rowcount := 1;
END $$;

-- Moves rule set @Id within group @FKGroup from @OldPriority to @Priority, shifting the ones in between.
CREATE FUNCTION usp_UpdateRuleSetPriority(FKGroup int DEFAULT NULL, Id int DEFAULT NULL, Priority int DEFAULT NULL,
    OldPriority int DEFAULT NULL, OUT _rowcount int) LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    IF $3 < $4 THEN
        UPDATE RuleSets s SET Priority = s.Priority + 1, LastUpdated = localtimestamp
         WHERE s.FK_Group = $1 AND s.PK_RuleSet <> $2 AND s.Priority >= $3 AND s.Priority < $4;
    ELSE
        UPDATE RuleSets s SET Priority = s.Priority - 1, LastUpdated = localtimestamp
         WHERE s.FK_Group = $1 AND s.PK_RuleSet <> $2 AND s.Priority <= $3 AND s.Priority > $4;
    END IF;
    GET DIAGNOSTICS n = ROW_COUNT;
    UPDATE RuleSets s SET Priority = $3, LastUpdated = localtimestamp WHERE s.PK_RuleSet = $2;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
    _rowcount := _rowcount + n;
END $$;

-- Adds @modifier to the priorities >= @Priority of the rule sets of group @FKGroup.
CREATE FUNCTION usp_UpdateRuleSetPriorities(FKGroup int DEFAULT NULL, Priority int DEFAULT NULL, modifier int DEFAULT NULL,
    OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE RuleSets s SET Priority = s.Priority + $3, LastUpdated = localtimestamp WHERE s.FK_Group = $1 AND s.Priority >= $2;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

CREATE FUNCTION usp_UpdateRuleSet(ID int DEFAULT NULL, FKGroup int DEFAULT NULL, Name varchar DEFAULT NULL,
    Priority int DEFAULT NULL, Category varchar DEFAULT NULL, Active boolean DEFAULT NULL, OUT _rowcount int)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE RuleSets s SET FK_Group = coalesce($2, s.FK_Group), Name = coalesce($3, s.Name),
           Priority = coalesce($4, s.Priority), Category = coalesce($5, s.Category), Active = coalesce($6, s.Active),
           LastUpdated = localtimestamp
     WHERE s.PK_RuleSet = $1;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

CREATE FUNCTION usp_InsertCacheComparison(Passed boolean DEFAULT NULL, ComparisonDate timestamp DEFAULT NULL,
    ProfileId varchar DEFAULT NULL, CacheData text DEFAULT NULL, GuestRequestData text DEFAULT NULL,
    CacheDate timestamp DEFAULT NULL, CacheTime int DEFAULT NULL, GuestRequestTime int DEFAULT NULL, OUT _rowcount int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO CacheComparison (Passed, ComparisonDate, ProfileId, CacheData, GuestRequestData, CacheDate, CacheTime, GuestRequestTime)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8);
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

CREATE FUNCTION usp_ClientTiming(Status varchar DEFAULT NULL, URL text DEFAULT NULL, Payload text DEFAULT NULL,
    UserId varchar DEFAULT NULL, TimeSpent float8 DEFAULT NULL, Browser varchar DEFAULT NULL, OS varchar DEFAULT NULL,
    UserAgent text DEFAULT NULL, BrowserVersion varchar DEFAULT NULL, FK_History int DEFAULT NULL,
    ScreenHeight int DEFAULT NULL, ScreenWidth int DEFAULT NULL, WindowHeight int DEFAULT NULL, WindowWidth int DEFAULT NULL,
    ErrorCode int DEFAULT NULL, ErrorMessage text DEFAULT NULL, IPAddress varchar DEFAULT NULL, Header text DEFAULT NULL,
    OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO ClientTimings (Status, URL, Payload, UserId, TimeSpent, Browser, OS, UserAgent, BrowserVersion, FK_History,
        ScreenHeight, ScreenWidth, WindowHeight, WindowWidth, ErrorCode, ErrorMessage, IPAddress, Header)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18);
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

-- New group, active. The text columns read without a null check get '' for NULL; a parent 0 means top level.
CREATE FUNCTION usp_CreateGroup(INOUT status varchar DEFAULT NULL, INOUT id int DEFAULT NULL,
    ParentGroup int DEFAULT NULL, Name varchar DEFAULT NULL, Description text DEFAULT NULL,
    CustomerName varchar DEFAULT NULL, WellatoPropertyId varchar DEFAULT NULL, HotelName varchar DEFAULT NULL,
    LocationId varchar DEFAULT NULL, Category varchar DEFAULT NULL, DateFormat varchar DEFAULT NULL,
    Brand varchar DEFAULT NULL, OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO Groups (ParentGroup, Name, Description, Active, CustomerName, WellatoPropertyId, HotelName, LocationId,
                        Category, DateFormat, Brand)
    VALUES (NULLIF($3, 0), $4, $5, true, coalesce($6, ''), $7, coalesce($8, ''), coalesce($9, ''), coalesce($10, ''), $11, $12)
    RETURNING PK_Group INTO id;
    status := 'Created';
    _rowcount := 1;
END $$;

CREATE FUNCTION usp_UpdateGroup(id int DEFAULT NULL, ParentGroup int DEFAULT NULL, Name varchar DEFAULT NULL,
    Description text DEFAULT NULL, Active boolean DEFAULT NULL, CustomerName varchar DEFAULT NULL,
    WellatoPropertyId varchar DEFAULT NULL, HotelName varchar DEFAULT NULL, LocationId varchar DEFAULT NULL,
    Category varchar DEFAULT NULL, DateFormat varchar DEFAULT NULL, Brand varchar DEFAULT NULL, OUT _rowcount int)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE Groups g SET ParentGroup = NULLIF($2, 0), Name = coalesce($3, g.Name), Description = $4,
           Active = coalesce($5, g.Active), CustomerName = coalesce($6, ''), WellatoPropertyId = $7,
           HotelName = coalesce($8, ''), LocationId = coalesce($9, ''), Category = coalesce($10, ''),
           DateFormat = $11, Brand = $12, LastUpdated = localtimestamp
     WHERE g.PK_Group = $1;
    GET DIAGNOSTICS _rowcount = ROW_COUNT;
END $$;

CREATE FUNCTION usp_AddSearchHistory(INOUT id int DEFAULT NULL, ssoUser varchar DEFAULT NULL,
    searchType varchar DEFAULT NULL, subscriberId1 varchar DEFAULT NULL, subscriberId2 varchar DEFAULT NULL,
    searchGroupId int DEFAULT NULL, id1 varchar DEFAULT NULL, id2 varchar DEFAULT NULL, id3 varchar DEFAULT NULL,
    count int DEFAULT NULL, profileId varchar DEFAULT NULL, firstName varchar DEFAULT NULL, lastName varchar DEFAULT NULL,
    recordType varchar DEFAULT NULL, searchTime bigint DEFAULT NULL, requestOrigin varchar DEFAULT NULL,
    OUT _rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO SearchHistory (SSOUserId, SearchType, SubscriptionIdentifier1, SubscriptionIdentifier2, SearchGroupId,
        SearchId1, SearchId2, SearchId3, ResultCount, ProfileId, FirstName, LastName, RecordType, SearchTime, RequestOrigin)
    VALUES ($2, $3, $4, $5, $6, $7, $8, $9, $10, NULLIF(trim($11), '')::int, $12, $13, $14, $15, $16)
    RETURNING PK_SearchHistory INTO id;
    _rowcount := 1;
END $$;

-- The newest @resultCount history rows matching the given filters, leaving out those from @requestOrigin.
CREATE FUNCTION usp_GetSearchHistoryExcludeOrigin(groupId varchar DEFAULT NULL, ssoUserId varchar DEFAULT NULL,
    searchType varchar DEFAULT NULL, recordType varchar DEFAULT NULL, resultCount int DEFAULT 50,
    requestOrigin varchar DEFAULT NULL, startDate timestamp DEFAULT NULL, endDate timestamp DEFAULT NULL,
    OUT rs1 refcursor) LANGUAGE plpgsql AS $$
BEGIN
    OPEN rs1 FOR
        SELECT h.RecordType, h.SSOUserId, h.SubscriptionIdentifier1, h.SubscriptionIdentifier2, h.SearchType,
               h.SearchId1, h.SearchId2, h.SearchId3, h.ResultCount, h.TimeReceived, h.ProfileId, h.FirstName, h.LastName,
               h.SSOSessionId, CAST(h.SearchTime AS varchar(20)) AS SearchTime, h.RequestOrigin
        FROM SearchHistory h
        WHERE ($1 IS NULL OR h.SearchGroupId::text = trim($1))
          AND ($2 IS NULL OR h.SSOUserId = $2)
          AND ($3 IS NULL OR h.SearchType = $3)
          AND ($4 IS NULL OR h.RecordType = $4)
          AND ($6 IS NULL OR h.RequestOrigin IS NULL OR h.RequestOrigin <> $6)
          AND ($7 IS NULL OR h.TimeReceived >= $7)
          AND ($8 IS NULL OR h.TimeReceived <= $8)
        ORDER BY h.TimeReceived DESC, h.PK_SearchHistory DESC
        LIMIT coalesce($5, 50);
END $$;

-- ---- Configuration shipped with the database ----

-- The top of the group tree.
INSERT INTO Groups (Name, Description, CustomerName, HotelName, LocationId, Category)
VALUES ('Wellato', 'All properties', 'Wellato', '', '', 'Network');

INSERT INTO SpecialRequests (Name, Category, SubCategory, UiType) VALUES
    ('Pillow', 'Preference', 'Room', 'Radio'),
    ('Room Location', 'Preference', 'Room', 'Radio'),
    ('Amenities', 'Request', 'Housekeeping', 'Checkbox');
INSERT INTO SpecialRequestOptions (FK_SpecialRequest, RequestType, RequestCode, RequestComments) VALUES
    (1, 'PIL', 'FEATHER', 'Feather pillow'),
    (1, 'PIL', 'FOAM', 'Foam pillow'),
    (2, 'LOC', 'HIGH', 'High floor'),
    (2, 'LOC', 'LOW', 'Low floor'),
    (3, 'AMN', 'TOWELS', 'Extra towels'),
    (3, 'AMN', 'CRIB', 'Crib in room');

-- Home counters over the stays of the property on the start date.
INSERT INTO HomeConfigs (CountQuery, ConditionalCountQuery, StayStatus, Name, Icon, ConditionalLabel, ToolTip, Author) VALUES
    ('CONVERT(Date, s.ArrivalDate) = CONVERT(Date, @startDate) and &HasStayAtProperty', NULL, 'Arrival', 'Arrivals',
     'fa-sign-in', NULL, 'Guests arriving today', 'engage'),
    ('&HasStayDuringDate and &HasStayAtProperty', 'c.VIPCode is not null and &HasStayDuringDate and &HasStayAtProperty',
     'InHouse', 'InHouse', 'fa-bed', 'VIP', 'Guests in house today', 'engage'),
    ('CONVERT(Date, s.DepartureDate) = CONVERT(Date, @startDate) and &HasStayAtProperty', NULL, 'Departure', 'Departures',
     'fa-sign-out', NULL, 'Guests departing today', 'engage');

-- Banner counters of the top group: stays and upcoming stays of the guest.
INSERT INTO TempTableConfiguration (TableName, TableGenerationQuery) VALUES
    ('GuestStays', 'SELECT s.CustomerID, s.WellatoPropertyID, s.ArrivalDate, s.DepartureDate, s.StayStatus INTO #@@tmptable FROM d_customer_stay s WITH(NOLOCK) WHERE s.CustomerID = @guestId AND s.StayStatus <> ''C''');
INSERT INTO BannerConfigs (Fk_group, Label, Icon, Sql, FK_TempTableName, Color, ToolTip, Priority) VALUES
    (1, 'Stays', 'fa-bed', 'select count(*) from #GuestStays', 'GuestStays', 'blue', 'Stays on record', 1),
    (1, 'Upcoming', 'fa-calendar', 'select count(*) from #GuestStays where ArrivalDate > GETDATE()', 'GuestStays', 'green', 'Upcoming stays', 2);
