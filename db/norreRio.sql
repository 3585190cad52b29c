-- norreRio: the guest profile warehouse (customers, stays, memberships, contact data, RFM,
-- preferences, policies, properties ...) read by GuestProfileDAL and written by its
-- ecx_UpdatePromptContactInfo. PostgreSQL 15, loaded into the database "norrerio".
-- Identifiers are unquoted, so they fold to lower case and match the DAL's names in any case.
-- Stored procedures are PL/pgSQL functions: parameters without '@', inputs DEFAULT NULL,
-- OUTPUT as INOUT, result sets as OUT refcursor rs1..rsN (see the SQL stand-in contract).
-- Column types follow the readers' casts: int -> INT, smallint -> SMALLINT, float8 -> FLOAT,
-- numeric -> DECIMAL, boolean -> BIT, timestamp -> DATETIME, varchar/text -> NVARCHAR.
-- Several queries join these tables with unqualified column names, so a column name is kept
-- in one table only where such a join reads it (e.g. no LastUpdated or StartDate in D_CUSTOMER).

SET client_min_messages = warning;

-- Customers (one row per source profile). DOB and Anniversary are text: the reader casts DOB to
-- string and parses it. RecordStatus 1 = active; SourceID 1 = the primary source.
CREATE TABLE IF NOT EXISTS D_CUSTOMER (
    CustomerID         int PRIMARY KEY,
    SourceID           int NOT NULL DEFAULT 1,
    RecordStatus       int NOT NULL DEFAULT 1,
    PK_Profiles        int,
    ProfileID          int,
    SourceGuestID      varchar(50),
    ExternalProfileID2 varchar(50),
    FirstName          varchar(100),
    MiddleName         varchar(100),
    LastName           varchar(100),
    Salutation         varchar(50),
    Company            varchar(200),
    Title              varchar(50),
    Address1           varchar(200),
    Address2           varchar(200),
    City               varchar(100),
    StateProvinceCode  varchar(50),
    ZipCode            varchar(20),
    CountryCode        varchar(10),
    PhoneNumber        varchar(50),
    CellPhoneNumber    varchar(50),
    Email              varchar(200),
    EmailStatus        int NOT NULL DEFAULT 0,
    VIPCode            varchar(20),
    Languages          varchar(50),
    DOB                varchar(30),
    Anniversary        varchar(30),
    UpdateDate         timestamp NOT NULL DEFAULT localtimestamp
);
CREATE INDEX IF NOT EXISTS ix_d_customer_pk_profiles ON D_CUSTOMER (PK_Profiles);
CREATE INDEX IF NOT EXISTS ix_d_customer_sourceguestid ON D_CUSTOMER (SourceGuestID);

-- Further profile data per customer; only joined on CustomerID.
CREATE TABLE IF NOT EXISTS D_CUSTOMER_PROFILE (
    CustomerID int PRIMARY KEY
);

-- Profiles linked into one global group; GlobalRanking 1 marks the group's global record.
CREATE TABLE IF NOT EXISTS Global_Profile_Mapping (
    CustomerID    int PRIMARY KEY,
    GroupID       int NOT NULL,
    GlobalRanking int NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_global_profile_mapping_group ON Global_Profile_Mapping (GroupID);

-- Each customer with its global customer id (the group's ranking-1 member, else itself).
CREATE OR REPLACE VIEW customer_global AS
SELECT c.CustomerID AS customer_id, COALESCE(g.CustomerID, c.CustomerID) AS global_customer_id
  FROM D_CUSTOMER c
  LEFT JOIN Global_Profile_Mapping m ON m.CustomerID = c.CustomerID
  LEFT JOIN Global_Profile_Mapping g ON g.GroupID = m.GroupID AND g.GlobalRanking = 1;

-- Properties. WellatoPropertyID is numeric text (ecx_UpdatePromptContactInfo returns it as INT).
CREATE TABLE IF NOT EXISTS D_Property (
    WellatoPropertyID   varchar(20) PRIMARY KEY,
    PropertyCode        varchar(20),
    ALTPropertyCode     varchar(20),
    PropertyName        varchar(200),
    CurrencyCode        varchar(3),
    IsCorporateProperty int NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS L_Data_Currency_Code_Symbols (
    CurrencyCode   varchar(3) PRIMARY KEY,
    CurrencySymbol varchar(10) NOT NULL
);

CREATE TABLE IF NOT EXISTS DIM_STAY_STATUS (
    StayStatus    varchar(5) PRIMARY KEY,
    StayStatusDes varchar(50) NOT NULL
);

-- Stays (reservations). StayStatus 'C' = cancelled, 'O' = checked out.
CREATE TABLE IF NOT EXISTS d_customer_stay (
    PK_Reservations    int PRIMARY KEY,
    CustomerID         int NOT NULL,
    SourceStayId       int,
    SourceGuestID      varchar(50),
    WellatoPropertyID  varchar(20) NOT NULL,
    PropertyCode       varchar(20),
    ReservationNumber  varchar(50) NOT NULL,
    IATA               varchar(20),
    StayStatus         varchar(5) NOT NULL,
    ArrivalDate        timestamp NOT NULL,
    DepartureDate      timestamp NOT NULL,
    TotalPersons       int,
    NumAdults          int,
    NumChildren        int,
    RoomCode           varchar(20),
    RoomTypeCode       varchar(20),
    RateType           varchar(50),
    RoomRevenue        numeric(18,2),
    OtherRevenue       numeric(18,2),
    TotalRevenue       numeric(18,2),
    TotalRevenue_local numeric(18,2),
    CurrencyCode       varchar(3),
    CurrencyCode_Local varchar(3),
    SourceOfBusiness   varchar(50),
    MarketSeg          varchar(50),
    MarketSubSeg       varchar(50),
    CompanyName        varchar(200),
    GroupName          varchar(200),
    ResCreationDate    timestamp,
    ResAgent           varchar(50),
    CheckinAgent       varchar(50)
);
CREATE INDEX IF NOT EXISTS ix_d_customer_stay_customer ON d_customer_stay (CustomerID);
CREATE INDEX IF NOT EXISTS ix_d_customer_stay_property ON d_customer_stay (WellatoPropertyID, ArrivalDate);

CREATE TABLE IF NOT EXISTS D_CUSTOMER_STAY_ACTIVITIES (
    PK_Activity         int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    CustomerId          int NOT NULL,
    SourceStayId        int NOT NULL,
    WellatoPropertyID   varchar(20) NOT NULL,
    ActivityName        varchar(200) NOT NULL,
    ActivityDescription varchar(1000) NOT NULL,
    StartDate           timestamp NOT NULL
);

-- PMS special requests, on a profile (FK_Profiles = D_CUSTOMER.PK_Profiles) or on a stay
-- (FK_Reservations = d_customer_stay.PK_Reservations).
CREATE TABLE IF NOT EXISTS PMS_SpecialRequests (
    PK_SpecialRequest int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    FK_Profiles       int,
    FK_Reservations   int,
    RequestType       varchar(50),
    RequestCode       varchar(100),
    RequestComments   varchar(1000),
    ResortField       varchar(50),
    LastUpdated       timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE IF NOT EXISTS PMS_ProfilePolicies (
    PK_ProfilePolicy int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    FK_Profiles      int,
    FK_PolicyTypes   int,
    AttributeName    varchar(100),
    IntegerValue     int NOT NULL DEFAULT 0,
    StringValue      varchar(1000),
    StartDate        timestamp,
    ExpirationDate   timestamp,
    Comments         varchar(1000)
);

CREATE TABLE IF NOT EXISTS email_subscription_status (
    email_id          int NOT NULL,
    email_address     varchar(200) NOT NULL,
    mailing_list_id   smallint NOT NULL,
    mailing_list_code varchar(50),
    mailing_list_name varchar(200),
    is_subscribed     boolean,
    PRIMARY KEY (email_id, mailing_list_id)
);
CREATE INDEX IF NOT EXISTS ix_email_subscription_status_address ON email_subscription_status (email_address);

-- Lifetime revenue per customer and currency.
CREATE TABLE IF NOT EXISTS eFolio_CustomerRevenue_Summary_Conversion (
    CustomerId   int NOT NULL,
    CurrencyCode varchar(3) NOT NULL,
    LTDTotalRev  float8,
    PRIMARY KEY (CustomerId, CurrencyCode)
);

CREATE TABLE IF NOT EXISTS customer_rfm (
    customer_id       int PRIMARY KEY,
    monetary          numeric(18,2),
    frequency         int,
    recency           int,
    total_stay_nights int
);

CREATE TABLE IF NOT EXISTS Customer_RFM_Score (
    OriginalCustomerID int PRIMARY KEY,
    RFMScore           float8
);

-- PMS profiles mapped to customers; FK_GlobalProfile is the PK_Profiles of the global profile.
CREATE TABLE IF NOT EXISTS PMS_PROFILE_MAPPING (
    FK_Profiles      int NOT NULL,
    CustomerID       int NOT NULL,
    FK_GlobalProfile int,
    PRIMARY KEY (FK_Profiles, CustomerID)
);

CREATE TABLE IF NOT EXISTS PMS_Memberships (
    PK_Membership         int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    FK_Profiles           int NOT NULL,
    MembershipID          varchar(50),
    MembershipLevel       varchar(50),
    ProgramCode           varchar(50),
    RecordStatus          varchar(20),
    DateMembershipstarts  timestamp,
    DateMembershipExpires timestamp
);

-- Loyalty memberships. MemberShipStatus 1 = active.
CREATE TABLE IF NOT EXISTS Memberships (
    PK_Membership        int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    FK_CustomerId        int,
    profileid            int,
    MemberID             varchar(50),
    MembershipLevel      varchar(50),
    MemberType           varchar(50),
    MemberShipStatus     int NOT NULL DEFAULT 1,
    MemberSinceDate      timestamp,
    MemberActivationDate timestamp,
    ExpirationDate       timestamp
);

-- Loyalty profiles (Profile.ID = D_CUSTOMER.ProfileID).
CREATE TABLE IF NOT EXISTS Profile (
    ID              int PRIMARY KEY,
    LoyaltyMemberID varchar(50)
);

CREATE TABLE IF NOT EXISTS ProfileLoyaltyDetail (
    ProfileID        int PRIMARY KEY,
    MembershipLevel  varchar(50),
    MemberShipStatus int NOT NULL DEFAULT 1
);

-- Guest clusters (segments) and the customers in them.
CREATE TABLE IF NOT EXISTS D_CUSTOMER_CLUSTER_SETUP (
    Id          int PRIMARY KEY,
    ClusterCode varchar(50) NOT NULL UNIQUE,
    ClusterName varchar(100) NOT NULL,
    ClusterDesc varchar(1000) NOT NULL
);

CREATE TABLE IF NOT EXISTS D_Customer_Cluster (
    CustomerId  int NOT NULL,
    ClusterCode varchar(50) NOT NULL,
    PRIMARY KEY (CustomerId, ClusterCode)
);

-- Icons shown for a guest's memberships; a NULL MembershipLevel matches any level of the program.
CREATE TABLE IF NOT EXISTS L_Guest_Icons (
    PK_Icon         int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    Name            varchar(100) NOT NULL,
    ProgramCode     varchar(50) NOT NULL,
    MembershipLevel varchar(50),
    iconByte        text NOT NULL
);

-- One More Stay program: tiers and hosts.
CREATE TABLE IF NOT EXISTS oms_tier (
    tier_id             int PRIMARY KEY,
    tier_description    varchar(200),
    Tier_Level_sequence int NOT NULL
);

CREATE TABLE IF NOT EXISTS oms_tier_display (
    FK_tier_id int PRIMARY KEY,
    html       text NOT NULL
);

CREATE TABLE IF NOT EXISTS oms_profile_tier (
    Profile_id          int PRIMARY KEY,
    Current_tier        int,
    admin_assigned_tier int
);

CREATE TABLE IF NOT EXISTS host (
    id         int PRIMARY KEY,
    first_name varchar(100),
    last_name  varchar(100),
    email      varchar(200),
    telephone  varchar(50),
    sms_digits varchar(50),
    chat_url   varchar(500)
);

-- Active is compared with 1 by the DAL and never read, so it is an int.
CREATE TABLE IF NOT EXISTS host_customer (
    host_id int NOT NULL,
    Active  int NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS OMS_Host_customer_gp_profile (
    host_id int NOT NULL,
    GroupID int NOT NULL
);

-- Contact values collected by prompts and written by ecx_UpdatePromptContactInfo.
CREATE TABLE IF NOT EXISTS Prompt_Contact_Updates (
    PK_ContactUpdate  int GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    CustomerID        int,
    PMSProfileID      varchar(50),
    PK_Response       int,
    PromptCollects    varchar(100),
    ResponseValue     text,
    WellatoPropertyID int NOT NULL,
    CustomerUpdated   boolean NOT NULL,
    DateCreated       timestamp NOT NULL DEFAULT localtimestamp
);

-- Lookup rows the code depends on: the stays query inner-joins DIM_STAY_STATUS, and the rules
-- test the codes 'C' (cancelled) and 'O' (checked out).
INSERT INTO DIM_STAY_STATUS (StayStatus, StayStatusDes) VALUES
    ('R', 'Reserved'),
    ('I', 'In House'),
    ('O', 'Checked Out'),
    ('C', 'Cancelled'),
    ('N', 'No Show')
ON CONFLICT DO NOTHING;

INSERT INTO L_Data_Currency_Code_Symbols (CurrencyCode, CurrencySymbol) VALUES
    ('USD', '$'), ('CAD', '$'), ('MXN', '$'), ('AUD', '$'), ('EUR', '€'), ('GBP', '£'),
    ('JPY', '¥'), ('CNY', '¥'), ('CHF', 'CHF'), ('INR', '₹')
ON CONFLICT DO NOTHING;


-- usp_GetBaseProfile: profile search (GuestProfileDAL.GetProfile, GetTCProfile).
-- One row per matching active customer (the LoadProfiles columns), at most "limit" rows when
-- limit > 0, ordered by name. Criteria that are given must all hold, except that an e-mail or a
-- phone number matches OR the given names match (the "...OrName" searches). A name matches the
-- names that begin with it, case-insensitively, with LIKE's wildcards: '_' is any one character,
-- so the names '_' and '_' match every named guest. profileSource 'PMS'
-- looks the id up as SourceGuestID, otherwise as CustomerID. A reservation id is the PMS
-- ReservationNumber, or with a referenceType other than 'PMS' also the SourceStayId.
-- filterType 'Hotel' with a property keeps guests with a stay at that property. The stay columns
-- describe the next stay: the earliest arrival that departs today or later.
DROP FUNCTION IF EXISTS usp_getbaseprofile;
CREATE FUNCTION usp_getbaseprofile(
    "limit" int DEFAULT NULL,
    profileid text DEFAULT NULL,
    profilesource text DEFAULT NULL,
    email text DEFAULT NULL,
    firstname text DEFAULT NULL,
    lastname text DEFAULT NULL,
    phone text DEFAULT NULL,
    resid text DEFAULT NULL,
    referencetype text DEFAULT NULL,
    membershipid text DEFAULT NULL,
    zipcode text DEFAULT NULL,
    wellatopropertyid text DEFAULT NULL,
    filtertype text DEFAULT NULL,
    OUT rs1 refcursor)
LANGUAGE plpgsql AS $$
DECLARE
    v_limit  int  := CASE WHEN "limit" > 0 THEN "limit" END;
    v_id     text := nullif(btrim(profileid), '');
    v_pms    boolean := upper(coalesce(profilesource, '')) = 'PMS';
    v_email  text := lower(nullif(btrim(email), ''));
    v_first  text := lower(nullif(btrim(firstname), ''));
    v_last   text := lower(nullif(btrim(lastname), ''));
    v_phone  text := nullif(regexp_replace(coalesce(phone, ''), '[^0-9]', '', 'g'), '');
    v_res    text := nullif(btrim(resid), '');
    v_resPms boolean := upper(coalesce(referencetype, '')) = 'PMS';
    v_member text := nullif(btrim(membershipid), '');
    v_zip    text := nullif(btrim(zipcode), '');
    v_prop   text := nullif(btrim(wellatopropertyid), '');
    v_hotel  boolean := lower(coalesce(filtertype, '')) = 'hotel';
    v_today  date := localtimestamp::date;
BEGIN
    OPEN rs1 FOR
    WITH found AS (
        SELECT c.CustomerID
          FROM D_CUSTOMER c
         WHERE c.RecordStatus = 1
           AND coalesce(v_id, v_email, v_phone, v_first, v_last, v_res, v_member, v_zip) IS NOT NULL
           AND (v_id IS NULL OR (v_pms AND c.SourceGuestID = v_id) OR (NOT v_pms AND c.CustomerID::text = v_id))
           AND (v_res IS NULL OR EXISTS (
                   SELECT 1 FROM d_customer_stay s
                    WHERE s.CustomerID = c.CustomerID
                      AND (s.ReservationNumber = v_res OR (NOT v_resPms AND s.SourceStayId::text = v_res))))
           AND (v_member IS NULL
                OR EXISTS (SELECT 1 FROM PMS_PROFILE_MAPPING ppm
                             JOIN PMS_Memberships pm ON pm.FK_Profiles = ppm.FK_Profiles
                            WHERE ppm.CustomerID = c.CustomerID AND pm.MembershipID = v_member)
                OR EXISTS (SELECT 1 FROM Memberships m WHERE m.FK_CustomerId = c.CustomerID AND m.MemberID = v_member)
                OR EXISTS (SELECT 1 FROM Profile p WHERE p.ID = c.ProfileID AND p.LoyaltyMemberID = v_member))
           AND (v_zip IS NULL OR btrim(c.ZipCode) = v_zip)
           AND ((v_email IS NULL AND v_phone IS NULL AND v_first IS NULL AND v_last IS NULL)
                OR lower(btrim(c.Email)) = v_email
                OR regexp_replace(c.PhoneNumber, '[^0-9]', '', 'g') = v_phone
                OR regexp_replace(c.CellPhoneNumber, '[^0-9]', '', 'g') = v_phone
                OR ((v_first IS NOT NULL OR v_last IS NOT NULL)
                    AND (v_first IS NULL OR lower(btrim(c.FirstName)) LIKE v_first || '%' ESCAPE '')
                    AND (v_last IS NULL OR lower(btrim(c.LastName)) LIKE v_last || '%' ESCAPE '')))
           AND (NOT v_hotel OR v_prop IS NULL OR EXISTS (
                   SELECT 1 FROM d_customer_stay s
                    WHERE s.CustomerID = c.CustomerID AND s.WellatoPropertyID = v_prop))
         ORDER BY c.LastName, c.FirstName, c.CustomerID
         LIMIT v_limit
    )
    SELECT cg.global_customer_id AS GlobalCustomerId,
           c.CustomerID AS CustomerId,
           c.SourceGuestID, c.ExternalProfileID2, c.FirstName, c.MiddleName, c.LastName,
           c.Salutation, c.Company, c.Title, c.Address1, c.Address2, c.City,
           c.StateProvinceCode, c.ZipCode, c.CountryCode, c.PhoneNumber, c.CellPhoneNumber,
           nullif(btrim(c.Email), '') AS Email, c.EmailStatus, c.VIPCode,
           c.Languages AS LanguageCode, c.DOB, c.UpdateDate,
           coalesce(rfm.monetary, 0) AS Monetary,
           coalesce(rfm.frequency, 0) AS Frequency,
           coalesce(rfm.recency, 0) AS Recency,
           coalesce(rfm.total_stay_nights, 0) AS TotalNights,
           ms.MembershipID, ms.ProgramCode, ms.MembershipLevel, ms.RecordStatus,
           ns.WellatoPropertyID, ns.PropertyCode, ns.ReservationNumber, ns.StayStatus,
           ns.ArrivalDate, ns.DepartureDate, ns.TotalPersons, ns.RoomTypeCode, ns.RateType,
           ns.RoomRevenue, ns.OtherRevenue, ns.TotalRevenue, ns.SourceOfBusiness, ns.MarketSeg,
           ns.MarketSubSeg, ns.CompanyName, ns.GroupName, ns.StayType,
           rv.RFMScore
      FROM found f
      JOIN D_CUSTOMER c ON c.CustomerID = f.CustomerID
      JOIN customer_global cg ON cg.customer_id = c.CustomerID
      LEFT JOIN customer_rfm rfm ON rfm.customer_id = c.CustomerID
      LEFT JOIN LATERAL (
          SELECT x.MembershipID, x.MembershipLevel, x.ProgramCode, x.RecordStatus
            FROM (SELECT p.LoyaltyMemberID AS MembershipID, d.MembershipLevel, m.MemberType AS ProgramCode,
                         'Active'::varchar AS RecordStatus, 1 AS Priority
                    FROM Profile p
                    JOIN ProfileLoyaltyDetail d ON d.ProfileID = p.ID
                    JOIN Memberships m ON m.profileid = p.ID
                   WHERE p.ID = c.ProfileID AND d.MemberShipStatus = 1
                  UNION ALL
                  SELECT pm.MembershipID, pm.MembershipLevel, pm.ProgramCode, pm.RecordStatus, 2
                    FROM PMS_PROFILE_MAPPING ppm
                    JOIN PMS_Memberships pm ON pm.FK_Profiles = ppm.FK_Profiles
                   WHERE ppm.CustomerID = c.CustomerID AND pm.RecordStatus = 'Active') x
           ORDER BY x.Priority, x.ProgramCode
           LIMIT 1) ms ON true
      LEFT JOIN LATERAL (
          SELECT s.WellatoPropertyID,
                 coalesce(s.PropertyCode, (SELECT p.ALTPropertyCode FROM D_Property p
                                            WHERE p.WellatoPropertyID = s.WellatoPropertyID)) AS PropertyCode,
                 s.ReservationNumber, s.StayStatus, s.ArrivalDate, s.DepartureDate, s.TotalPersons,
                 s.RoomTypeCode, s.RateType, s.RoomRevenue, s.OtherRevenue, s.TotalRevenue,
                 s.SourceOfBusiness, s.MarketSeg, s.MarketSubSeg, s.CompanyName, s.GroupName,
                 CASE WHEN s.DepartureDate::date < v_today THEN 'Past'
                      WHEN s.ArrivalDate::date > v_today AND s.ArrivalDate::date < v_today + 5 THEN 'Pending'
                      WHEN s.ArrivalDate::date > v_today THEN 'Future'
                      ELSE 'Current' END AS StayType
            FROM d_customer_stay s
           WHERE s.CustomerID = c.CustomerID AND s.DepartureDate >= v_today
           ORDER BY s.ArrivalDate
           LIMIT 1) ns ON true
      LEFT JOIN LATERAL (
          SELECT r.RFMScore
            FROM (SELECT sc.RFMScore, 1 AS GlobalRanking
                    FROM Customer_RFM_Score sc
                   WHERE sc.OriginalCustomerID = c.CustomerID
                  UNION
                  SELECT sc.RFMScore, g.GlobalRanking
                    FROM Global_Profile_Mapping gm
                    JOIN Global_Profile_Mapping g ON g.GroupID = gm.GroupID
                    JOIN Customer_RFM_Score sc ON sc.OriginalCustomerID = g.CustomerID
                   WHERE gm.CustomerID = c.CustomerID) r
           ORDER BY r.GlobalRanking
           LIMIT 1) rv ON true
     ORDER BY c.LastName, c.FirstName, c.CustomerID;
END
$$;


-- usp_GetGuestSummary: the nine result sets LoadGuestSummary reads, in this order:
-- stays, memberships, preferences, policies, e-mail subscriptions, activities, supported
-- currencies, currency RFM, clusters. Stays are the guest's own and those of its global customer;
-- StayType is measured from startDate (today when NULL): departed before it = Past, arriving
-- within the next four days = Pending, later = Future, otherwise Current. With useAltPropertyCode
-- the property's ALTPropertyCode is the PropertyCode. NightsToNextLevel and LifetimeStays are
-- NULL, so the DAL computes them from the stays. A currency is the default
-- (IsCorporateProperty = 1) when it is propId's currency, or with no propId a corporate
-- property's currency.
DROP FUNCTION IF EXISTS usp_getguestsummary;
CREATE FUNCTION usp_getguestsummary(
    guestid int DEFAULT NULL,
    propid text DEFAULT NULL,
    startdate timestamp DEFAULT NULL,
    usealtpropertycode boolean DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor,
    OUT rs4 refcursor, OUT rs5 refcursor, OUT rs6 refcursor,
    OUT rs7 refcursor, OUT rs8 refcursor, OUT rs9 refcursor)
LANGUAGE plpgsql AS $$
DECLARE
    v_guest int := guestid;
    v_prop  text := nullif(btrim(propid), '');
    v_day   date := coalesce(startdate, localtimestamp)::date;
    v_alt   boolean := coalesce(usealtpropertycode, false);
BEGIN
    OPEN rs1 FOR
    SELECT s.WellatoPropertyID AS WellatoPropertyId,
           CASE WHEN v_alt THEN (SELECT p.ALTPropertyCode FROM D_Property p
                                  WHERE p.WellatoPropertyID = s.WellatoPropertyID)
                ELSE s.PropertyCode END AS PropertyCode,
           s.ReservationNumber, s.SourceStayId, s.IATA, s.StayStatus, l.StayStatusDes,
           s.ArrivalDate, s.DepartureDate, s.TotalPersons, s.RoomTypeCode, s.RateType,
           s.RoomRevenue, s.OtherRevenue,
           coalesce(s.TotalRevenue_local, s.TotalRevenue) AS TotalRevenue,
           s.SourceOfBusiness, s.MarketSeg, s.MarketSubSeg,
           CASE WHEN s.TotalRevenue_local IS NULL THEN s.CurrencyCode ELSE s.CurrencyCode_Local END AS CurrencyCode,
           (SELECT cs.CurrencySymbol FROM L_Data_Currency_Code_Symbols cs
             WHERE cs.CurrencyCode = CASE WHEN s.TotalRevenue_local IS NULL THEN s.CurrencyCode
                                          ELSE s.CurrencyCode_Local END) AS CurrencySymbol,
           s.CompanyName, s.GroupName,
           CASE WHEN s.DepartureDate::date < v_day THEN 'Past'
                WHEN s.ArrivalDate::date > v_day AND s.ArrivalDate::date < v_day + 5 THEN 'Pending'
                WHEN s.ArrivalDate::date > v_day THEN 'Future'
                ELSE 'Current' END AS StayType
      FROM d_customer_stay s
      JOIN DIM_STAY_STATUS l ON l.StayStatus = s.StayStatus
     WHERE s.CustomerID = v_guest
        OR s.CustomerID IN (SELECT cg.global_customer_id FROM customer_global cg WHERE cg.customer_id = v_guest)
     ORDER BY s.ArrivalDate DESC;

    OPEN rs2 FOR
    SELECT t.MembershipID AS MembershipId, t.MembershipLevel, t.RecordStatus, t.ProgramCode,
           t.StartDate, t.ExpirationDate, t.LevelChangedDate,
           NULL::int AS NightsToNextLevel, NULL::int AS LifetimeStays
      FROM (SELECT m.MembershipID, m.MembershipLevel, m.ProgramCode, m.RecordStatus,
                   m.DateMembershipstarts AS StartDate, m.DateMembershipExpires AS ExpirationDate,
                   m.DateMembershipstarts AS LevelChangedDate
              FROM PMS_Memberships m
              JOIN PMS_PROFILE_MAPPING pm ON pm.FK_Profiles = m.FK_Profiles
             WHERE pm.CustomerID = v_guest
            UNION
            SELECT m.MemberID, m.MembershipLevel, m.MemberType,
                   CASE WHEN m.MemberShipStatus = 1 THEN 'Active' ELSE 'Inactive' END,
                   coalesce(m.MemberActivationDate, m.MemberSinceDate), m.ExpirationDate,
                   coalesce(m.MemberActivationDate, m.MemberSinceDate)
              FROM Memberships m
             WHERE m.FK_CustomerId = v_guest) t
     WHERE t.RecordStatus = 'Active'
     ORDER BY t.ProgramCode, t.MembershipID;

    OPEN rs3 FOR
    SELECT 'Profile' AS PrefType, NULL::timestamp AS ArrivalDate,
           r.RequestType, r.RequestCode, r.RequestComments, r.ResortField, r.LastUpdated
      FROM PMS_SpecialRequests r
      JOIN D_CUSTOMER c ON c.PK_Profiles = r.FK_Profiles
     WHERE c.CustomerID = v_guest
    UNION ALL
    SELECT 'Reservation', s.ArrivalDate,
           r.RequestType, r.RequestCode, r.RequestComments, r.ResortField, r.LastUpdated
      FROM PMS_SpecialRequests r
      JOIN d_customer_stay s ON s.PK_Reservations = r.FK_Reservations
     WHERE s.CustomerID = v_guest;

    OPEN rs4 FOR
    SELECT pp.FK_PolicyTypes, pp.AttributeName, pp.IntegerValue, pp.StringValue,
           pp.StartDate, pp.ExpirationDate, pp.Comments
      FROM PMS_ProfilePolicies pp
      JOIN D_CUSTOMER c ON c.PK_Profiles = pp.FK_Profiles
     WHERE c.CustomerID = v_guest;

    OPEN rs5 FOR
    SELECT es.email_id, es.email_address, es.mailing_list_id, es.mailing_list_code,
           es.mailing_list_name, es.is_subscribed
      FROM email_subscription_status es
      JOIN D_CUSTOMER c ON lower(es.email_address) = lower(btrim(c.Email))
     WHERE c.CustomerID = v_guest
     ORDER BY es.email_id, es.mailing_list_id;

    OPEN rs6 FOR
    SELECT a.ActivityName, a.StartDate, a.ActivityDescription, a.WellatoPropertyID, a.SourceStayId
      FROM D_CUSTOMER_STAY_ACTIVITIES a
     WHERE a.CustomerId = v_guest
     ORDER BY a.StartDate DESC;

    OPEN rs7 FOR
    SELECT p.CurrencyCode, max(cs.CurrencySymbol) AS CurrencySymbol,
           max(CASE WHEN (v_prop IS NOT NULL AND p.WellatoPropertyID = v_prop)
                      OR (v_prop IS NULL AND p.IsCorporateProperty = 1) THEN 1 ELSE 0 END) AS IsCorporateProperty
      FROM D_Property p
      JOIN L_Data_Currency_Code_Symbols cs ON cs.CurrencyCode = p.CurrencyCode
     WHERE btrim(p.CurrencyCode) <> ''
     GROUP BY p.CurrencyCode
     ORDER BY p.CurrencyCode;

    OPEN rs8 FOR
    SELECT r.CurrencyCode, r.LTDTotalRev
      FROM eFolio_CustomerRevenue_Summary_Conversion r
     WHERE r.CustomerId = v_guest
     ORDER BY r.CurrencyCode;

    OPEN rs9 FOR
    SELECT a.Id AS ClusterId, a.ClusterCode, a.ClusterName, a.ClusterDesc,
           b.CustomerId AS CustomerClusterYN
      FROM D_CUSTOMER_CLUSTER_SETUP a
      LEFT JOIN D_Customer_Cluster b ON b.ClusterCode = a.ClusterCode AND b.CustomerId = v_guest
     ORDER BY a.Id;
END
$$;


-- usp_SearchReservations: stays matching every given criterion (at least one is required):
-- reservation number, the guest's PMS id (SourceGuestID), property, arrival date range (whole
-- days) and names (case-insensitive). Every column is non-NULL, as the DAL casts them directly.
DROP FUNCTION IF EXISTS usp_searchreservations;
CREATE FUNCTION usp_searchreservations(
    resnumber text DEFAULT NULL,
    guestid text DEFAULT NULL,
    propertyid text DEFAULT NULL,
    arrivalfrom timestamp DEFAULT NULL,
    arrivalto timestamp DEFAULT NULL,
    firstname text DEFAULT NULL,
    lastname text DEFAULT NULL,
    OUT rs1 refcursor)
LANGUAGE plpgsql AS $$
DECLARE
    v_res   text := nullif(btrim(resnumber), '');
    v_guest text := nullif(btrim(guestid), '');
    v_prop  text := nullif(btrim(propertyid), '');
    v_first text := lower(nullif(btrim(firstname), ''));
    v_last  text := lower(nullif(btrim(lastname), ''));
BEGIN
    OPEN rs1 FOR
    SELECT c.CustomerID,
           cg.global_customer_id AS GlobalCustomerId,
           coalesce(s.SourceGuestID, c.SourceGuestID, '') AS SourceGuestID,
           coalesce(c.FirstName, '') AS Firstname,
           coalesce(c.MiddleName, '') AS MiddleName,
           coalesce(c.LastName, '') AS LastName,
           coalesce(c.Salutation, '') AS Salutation,
           coalesce(c.Title, '') AS Title,
           s.WellatoPropertyID,
           coalesce(s.PropertyCode, p.ALTPropertyCode, '') AS propertyCode,
           s.ReservationNumber, s.StayStatus, s.ArrivalDate, s.DepartureDate,
           coalesce(s.NumAdults, s.TotalPersons, 0) AS NumAdults,
           coalesce(s.NumChildren, 0) AS NumChildren,
           coalesce(s.RoomCode, '') AS RoomCode,
           coalesce(s.RoomTypeCode, '') AS RoomTypeCode,
           coalesce(s.RateType, '') AS RateType,
           coalesce(s.RoomRevenue, 0) AS RoomRevenue,
           coalesce(s.OtherRevenue, 0) AS OtherRevenue,
           coalesce(s.TotalRevenue, 0) AS TotalRevenue,
           coalesce(s.ResCreationDate, s.ArrivalDate) AS ResCreationDate,
           coalesce(s.SourceOfBusiness, '') AS SourceOfBusiness,
           coalesce(s.MarketSeg, '') AS MarketSeg,
           (s.DepartureDate::date - s.ArrivalDate::date) AS StayNights,
           coalesce(s.ResAgent, '') AS ResAgent,
           coalesce(s.CheckinAgent, '') AS CheckinAgent
      FROM d_customer_stay s
      JOIN D_CUSTOMER c ON c.CustomerID = s.CustomerID
      JOIN customer_global cg ON cg.customer_id = c.CustomerID
      LEFT JOIN D_Property p ON p.WellatoPropertyID = s.WellatoPropertyID
     WHERE coalesce(v_res, v_guest, v_prop, v_first, v_last, arrivalfrom::text, arrivalto::text) IS NOT NULL
       AND (v_res IS NULL OR s.ReservationNumber = v_res)
       AND (v_guest IS NULL OR coalesce(s.SourceGuestID, c.SourceGuestID) = v_guest)
       AND (v_prop IS NULL OR s.WellatoPropertyID = v_prop)
       AND (arrivalfrom IS NULL OR s.ArrivalDate::date >= arrivalfrom::date)
       AND (arrivalto IS NULL OR s.ArrivalDate::date <= arrivalto::date)
       AND (v_first IS NULL OR lower(btrim(c.FirstName)) = v_first)
       AND (v_last IS NULL OR lower(btrim(c.LastName)) = v_last)
     ORDER BY s.ArrivalDate DESC, s.ReservationNumber;
END
$$;


-- usp_GetIconsForCustomer: the icons of the active memberships of the customer(s) with PMS id
-- customerId (a SourceGuestID), one row per icon.
DROP FUNCTION IF EXISTS usp_geticonsforcustomer;
CREATE FUNCTION usp_geticonsforcustomer(
    customerid text DEFAULT NULL,
    OUT rs1 refcursor)
LANGUAGE plpgsql AS $$
DECLARE
    v_guest text := nullif(btrim(customerid), '');
BEGIN
    OPEN rs1 FOR
    SELECT i.iconByte
      FROM L_Guest_Icons i
     WHERE EXISTS (
           SELECT 1
             FROM D_CUSTOMER c
             JOIN (SELECT pm.CustomerID, m.ProgramCode, m.MembershipLevel
                     FROM PMS_Memberships m
                     JOIN PMS_PROFILE_MAPPING pm ON pm.FK_Profiles = m.FK_Profiles
                    WHERE m.RecordStatus = 'Active'
                   UNION
                   SELECT m.FK_CustomerId, m.MemberType, m.MembershipLevel
                     FROM Memberships m
                    WHERE m.MemberShipStatus = 1) ms ON ms.CustomerID = c.CustomerID
            WHERE c.SourceGuestID = v_guest
              AND ms.ProgramCode = i.ProgramCode
              AND (i.MembershipLevel IS NULL OR i.MembershipLevel = ms.MembershipLevel))
     ORDER BY i.PK_Icon;
END
$$;


-- ecx_UpdatePromptContactInfo: stores a contact value a prompt collected (PromptCollects names
-- the field: Email, Phone/PhoneNumber, CellPhone/CellPhoneNumber/Mobile) on the customer, logs it
-- in Prompt_Contact_Updates, and returns in wellatoPropertyId the customer's property: that of
-- the latest stay that is not cancelled (0 when there is none). The customer is CustomerId, or
-- the one whose SourceGuestID is PMSProfileID. _rowcount is the number of rows written (the
-- caller ignores it).
DROP FUNCTION IF EXISTS ecx_updatepromptcontactinfo;
CREATE FUNCTION ecx_updatepromptcontactinfo(
    customerid text DEFAULT NULL,
    pmsprofileid text DEFAULT NULL,
    pk_response int DEFAULT NULL,
    promptcollects text DEFAULT NULL,
    responsevalue text DEFAULT NULL,
    INOUT wellatopropertyid int DEFAULT NULL,
    OUT _rowcount int)
LANGUAGE plpgsql AS $$
DECLARE
    v_n        int;
    v_id       text := btrim(coalesce(customerid, ''));
    v_customer int;
    v_pms      text := nullif(btrim(pmsprofileid), '');
    v_field    text := lower(btrim(coalesce(promptcollects, '')));
    v_value    text := nullif(btrim(responsevalue), '');
BEGIN
    IF v_id ~ '^[0-9]{1,9}$' THEN
        SELECT c.CustomerID INTO v_customer FROM D_CUSTOMER c WHERE c.CustomerID = v_id::int;
    END IF;
    IF v_customer IS NULL AND v_pms IS NOT NULL THEN
        SELECT c.CustomerID INTO v_customer
          FROM D_CUSTOMER c WHERE c.SourceGuestID = v_pms ORDER BY c.CustomerID LIMIT 1;
    END IF;

    IF v_customer IS NOT NULL AND v_value IS NOT NULL THEN
        IF v_field IN ('email', 'emailaddress') THEN
            UPDATE D_CUSTOMER c SET Email = v_value, UpdateDate = localtimestamp WHERE c.CustomerID = v_customer;
            GET DIAGNOSTICS v_n = ROW_COUNT;
        ELSIF v_field IN ('phone', 'phonenumber') THEN
            UPDATE D_CUSTOMER c SET PhoneNumber = v_value, UpdateDate = localtimestamp WHERE c.CustomerID = v_customer;
            GET DIAGNOSTICS v_n = ROW_COUNT;
        ELSIF v_field IN ('cellphone', 'cellphonenumber', 'mobile') THEN
            UPDATE D_CUSTOMER c SET CellPhoneNumber = v_value, UpdateDate = localtimestamp WHERE c.CustomerID = v_customer;
            GET DIAGNOSTICS v_n = ROW_COUNT;
        END IF;
    END IF;

    SELECT s.WellatoPropertyID::int INTO wellatopropertyid
      FROM d_customer_stay s
     WHERE s.CustomerID = v_customer AND s.StayStatus <> 'C' AND s.WellatoPropertyID ~ '^[0-9]{1,9}$'
     ORDER BY s.ArrivalDate DESC
     LIMIT 1;
    wellatopropertyid := coalesce(wellatopropertyid, 0);

    INSERT INTO Prompt_Contact_Updates (CustomerID, PMSProfileID, PK_Response, PromptCollects,
                                        ResponseValue, WellatoPropertyID, CustomerUpdated)
    VALUES (v_customer, v_pms, pk_response, promptcollects, responsevalue, wellatopropertyid, coalesce(v_n, 0) > 0);
    _rowcount := coalesce(v_n, 0) + 1;
END
$$;
