-- The yearbook database on PostgreSQL: tables, the views BookDetails, StoreDetails, ManageBookDetails,
-- and the stored procedures of VellevanXDataContext as functions. Loaded by start.sh into a new database.

CREATE TABLE "Schools" (
    id bigserial PRIMARY KEY,
    name text NOT NULL,
    city text,
    state text,
    country text
);

CREATE TABLE "Accounts" (
    id text PRIMARY KEY,
    "emailAddress" text NOT NULL,
    "firstName" text,
    "lastName" text,
    "passwordHash" text,
    "passwordSalt" text,
    status smallint NOT NULL DEFAULT 0,
    "emailSignup" boolean NOT NULL DEFAULT true,
    "siteID" text,
    "installationID" uuid,
    "creationTimestamp" timestamp NOT NULL DEFAULT now(),
    "lastLogin" timestamp
);
CREATE UNIQUE INDEX ON "Accounts" (lower("emailAddress"));

CREATE TABLE "AccountRelationships" (
    "accountID" text NOT NULL REFERENCES "Accounts",
    "schoolID" bigint NOT NULL REFERENCES "Schools",
    relationship text,
    PRIMARY KEY ("accountID", "schoolID")
);

CREATE TABLE "UserStores" (
    id uuid PRIMARY KEY,
    "userID" text NOT NULL,
    name text,
    path text NOT NULL,
    "postalCode" text,
    "contactInfo" text,
    "thumbUrl" text,
    "socialDisabled" boolean NOT NULL DEFAULT false,
    "isDeleted" boolean NOT NULL DEFAULT false,
    "creationTimestamp" timestamp NOT NULL DEFAULT now(),
    "modificationTimestamp" timestamp
);

CREATE TABLE "UserProjects" (
    pk bigserial PRIMARY KEY,
    "userID" text NOT NULL,
    "clientID" text,
    "projectTitle" text,
    flags integer NOT NULL DEFAULT 0,
    "thumbnailURL" text,
    "yearbookYearEnding" smallint,
    "projectXML" text,
    version bigint NOT NULL DEFAULT 0,
    "parentProjectPK" bigint REFERENCES "UserProjects",
    "storeID" uuid,
    "publishedTimestamp" timestamp,
    "creationTimestamp" timestamp NOT NULL DEFAULT now(),
    "modificationTimestamp" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "UserProjectChanges" (
    "projectPK" bigint NOT NULL REFERENCES "UserProjects",
    version bigint NOT NULL,
    "accountID" text NOT NULL,
    "installationID" uuid NOT NULL,
    "changeXML" text NOT NULL,
    "creationTimestamp" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("projectPK", version)
);

CREATE TABLE "UserProjectOptions" (
    "userProjectPK" bigint PRIMARY KEY REFERENCES "UserProjects",
    "coverOptions" integer NOT NULL DEFAULT 0
);

CREATE TABLE "UserProjectStores" (
    "storeID" uuid NOT NULL REFERENCES "UserStores",
    "projectPK" bigint NOT NULL REFERENCES "UserProjects",
    path text,
    "orderEnabled" boolean NOT NULL DEFAULT false,
    "orderType" smallint NOT NULL DEFAULT 0,
    "enablePersonalization" boolean NOT NULL DEFAULT false,
    "enableBulkShipping" boolean NOT NULL DEFAULT false,
    "coverLamination" smallint,
    "hardRetail" real,
    "softRetail" real,
    "eBookRetail" real,
    "hardProfit" real,
    "softProfit" real,
    "eBookProfit" real,
    "creationTimestamp" timestamp NOT NULL DEFAULT now(),
    "modificationTimestamp" timestamp,
    PRIMARY KEY ("storeID", "projectPK")
);

CREATE TABLE "UserStoreAddresses" (
    pk bigserial PRIMARY KEY,
    "storeID" uuid NOT NULL,
    "projectPK" bigint NOT NULL,
    type smallint NOT NULL,
    name text, name2 text, street text, street2 text, city text, state text, postal text,
    "countryISOCode" text,
    FOREIGN KEY ("storeID", "projectPK") REFERENCES "UserProjectStores" ON DELETE CASCADE
);

CREATE TABLE "Orders" (
    "orderNumber" text PRIMARY KEY,
    "projectPK" bigint NOT NULL,
    "storeID" uuid,
    "userID" text,
    "firstName" text,
    "lastName" text,
    "orderStatus" smallint NOT NULL DEFAULT 2,
    "orderDate" timestamp NOT NULL DEFAULT now(),
    total real NOT NULL DEFAULT 0,
    "paymentGateway" text,
    "paymentResult" text,        -- the gateway's answer: CC:<id> Verisign, BT:<id> Braintree, PP:<id> PayPal
    "yearbookPaymentProcessor" boolean NOT NULL DEFAULT true,
    "isIDD" boolean NOT NULL DEFAULT false,
    "taxDocumentCode" text,      -- set when the tax came from the tax service
    "taxCancelled" boolean NOT NULL DEFAULT false
);

CREATE TABLE "OrderItems" (
    "orderNumber" text NOT NULL REFERENCES "Orders",
    line smallint NOT NULL,
    "vellevanSKU" text NOT NULL,
    style smallint NOT NULL DEFAULT 1,  -- 1 hard cover, 2 soft cover, 4 eBook
    quantity integer NOT NULL DEFAULT 1,
    price real NOT NULL DEFAULT 0,
    PRIMARY KEY ("orderNumber", line)
);

CREATE TABLE "UserProjectStorePreOrders" (
    "preOrderNumber" text PRIMARY KEY,
    "storeID" uuid NOT NULL,
    "projectPK" bigint NOT NULL,
    "userID" text,
    "batchID" uuid,
    "firstName" text,
    "lastName" text,
    "emailAddress" text,
    "vellevanSKU" text NOT NULL DEFAULT 'YBHARD',
    "verisignResultCode" integer,
    "preOrderStatus" smallint NOT NULL DEFAULT 0,   -- order statuses: 8 complete, 210 cancelled
    style smallint NOT NULL DEFAULT 1,
    quantity integer NOT NULL DEFAULT 1,
    price real NOT NULL DEFAULT 0,
    "paymentGateway" text,
    "paymentResult" text,
    "yearbookPaymentProcessor" boolean NOT NULL DEFAULT true,
    "taxDocumentCode" text,
    "taxCancelled" boolean NOT NULL DEFAULT false,
    "orderNumber" text,
    "preOrderDate" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE "Refunds" (
    "refundPK" serial PRIMARY KEY,
    "orderNumber" text NOT NULL,
    amount double precision NOT NULL,
    status char(1) NOT NULL DEFAULT 'P',   -- P pending, A accepted
    "refundResult" text
);

CREATE TABLE "BatchReleases" (
    "batchID" uuid PRIMARY KEY,
    "projectPK" bigint NOT NULL,
    "storeID" uuid NOT NULL,
    status integer NOT NULL DEFAULT 0
);

CREATE TABLE "UserProjectCollaborationRequests" (
    pk bigserial PRIMARY KEY,
    "userProjectPK" bigint NOT NULL REFERENCES "UserProjects",
    "requestStatus" boolean NOT NULL DEFAULT false,
    "userRole" text,
    "firstName" text,
    "emailAddress" text
);

CREATE TABLE "DBEmailTemplates" (
    pk text PRIMARY KEY,
    "bodyText" text NOT NULL
);

CREATE TABLE "UserEmails" (
    pk bigserial PRIMARY KEY,
    "fromAddress" text,
    "senderAddress" text,
    "toAddresses" text,
    subject text,
    "bodyText" text,
    "htmlBody" boolean NOT NULL DEFAULT false,
    "emailType" text,
    "creationTimestamp" timestamp NOT NULL DEFAULT now(),
    "sendAt" timestamp
);

CREATE VIEW "StoreDetails" AS
SELECT s.id, s.name, s.path, lower(s.path) AS "pathLowerCase", s."userID" AS "ownerID", s."postalCode", s."thumbUrl",
       s."modificationTimestamp" AS "modifiedOn",
       (SELECT count(*) FROM "UserProjectStores" b WHERE b."storeID" = s.id)::integer AS "bookCount",
       now()::timestamp AS "asOf"
FROM "UserStores" s
WHERE NOT s."isDeleted";

CREATE VIEW "BookDetails" AS
SELECT now()::timestamp AS "asOf", p.pk AS "projectPK", s.id AS "storeID", s."userID" AS "storeOwnerID", p."userID" AS "bookOwnerID",
       lower(b.path) AS "bookPathLowerCase", lower(s.path) AS "storePathLowerCase",
       p."projectTitle", p."clientID", p."thumbnailURL", p."modificationTimestamp" AS "bookModifiedOn", b.path AS "bookPath",
       b."coverLamination", o."coverOptions" AS "coverType", p."yearbookYearEnding", p.flags,
       a."emailAddress" AS "AdviserEmail", trim(coalesce(a."firstName", '') || ' ' || coalesce(a."lastName", '')) AS "AdviserFullName",
       b."hardRetail", b."softRetail", b."eBookRetail",
       s.name AS "storeName", s."thumbUrl" AS "storeLogoUrl", s."modificationTimestamp" AS "storeModifiedOn", s.path AS "storePath",
       s."postalCode" AS "storePostalCode", b."enablePersonalization", b."orderType", b."orderEnabled",
       EXISTS (SELECT 1 FROM "Orders" x WHERE x."projectPK" = p.pk) AS "hasOrders",
       EXISTS (SELECT 1 FROM "UserProjectStorePreOrders" x WHERE x."projectPK" = p.pk) AS "hasPreOrders"
FROM "UserProjectStores" b
JOIN "UserStores" s ON s.id = b."storeID" AND NOT s."isDeleted"
JOIN "UserProjects" p ON p.pk = b."projectPK"
LEFT JOIN "Accounts" a ON a.id = p."userID"
LEFT JOIN "UserProjectOptions" o ON o."userProjectPK" = p.pk;

CREATE VIEW "ManageBookDetails" AS
SELECT now()::timestamp AS "asOf", p.pk AS "projectPK", s.id AS "storeID", s."userID" AS "storeOwnerID", p."userID" AS "bookOwnerID",
       lower(b.path) AS "bookPathLowerCase", lower(s.path) AS "storePathLowerCase",
       b."enableBulkShipping", b."hardProfit", b."softProfit", b."eBookProfit",
       trim(coalesce(a."firstName", '') || ' ' || coalesce(a."lastName", '')) AS "AdviserFullName", a."emailAddress" AS "AdviserEmail",
       EXISTS (SELECT 1 FROM "UserStores" x WHERE x."userID" = p."userID" AND NOT x."isDeleted") AS "hasAnyStore",
       ship.name AS "bulkName", ship.name2 AS "bulkName2", ship.street AS "bulkStreet", ship.street2 AS "bulkStreet2", ship.city AS "bulkCity",
       ship.state AS "bulkState", ship.postal AS "bulkPostal", ship."countryISOCode" AS "bulkCountry",
       pay.name AS "revenueName", pay.name2 AS "revenueName2", pay.street AS "revenueStreet", pay.street2 AS "revenueStreet2", pay.city AS "revenueCity",
       pay.state AS "revenueState", pay.postal AS "revenuePostal", pay."countryISOCode" AS "revenueCountry",
       (SELECT coalesce(sum(i.quantity), 0) FROM "Orders" x JOIN "OrderItems" i USING ("orderNumber") WHERE x."projectPK" = p.pk AND x."storeID" = s.id AND i.style = 1)::integer AS "orderCountHard",
       (SELECT coalesce(sum(i.quantity), 0) FROM "Orders" x JOIN "OrderItems" i USING ("orderNumber") WHERE x."projectPK" = p.pk AND x."storeID" = s.id AND i.style = 2)::integer AS "orderCountSoft",
       (SELECT coalesce(sum(i.quantity), 0) FROM "Orders" x JOIN "OrderItems" i USING ("orderNumber") WHERE x."projectPK" = p.pk AND x."storeID" = s.id AND i.style = 4)::integer AS "orderCountEbook",
       (SELECT coalesce(sum(x.quantity), 0) FROM "UserProjectStorePreOrders" x WHERE x."projectPK" = p.pk AND x."storeID" = s.id AND x.style = 1)::integer AS "preOrderCountHard",
       (SELECT coalesce(sum(x.quantity), 0) FROM "UserProjectStorePreOrders" x WHERE x."projectPK" = p.pk AND x."storeID" = s.id AND x.style = 2)::integer AS "preOrderCountSoft",
       (SELECT coalesce(sum(x.quantity), 0) FROM "UserProjectStorePreOrders" x WHERE x."projectPK" = p.pk AND x."storeID" = s.id AND x.style = 4)::integer AS "preOrderCountEbook",
       (SELECT count(DISTINCT x."userID") FROM "UserProjectStorePreOrders" x WHERE x."projectPK" = p.pk AND x."storeID" = s.id)::integer AS "preOrderCountDistinct"
FROM "UserProjectStores" b
JOIN "UserStores" s ON s.id = b."storeID" AND NOT s."isDeleted"
JOIN "UserProjects" p ON p.pk = b."projectPK"
LEFT JOIN "Accounts" a ON a.id = p."userID"
LEFT JOIN "UserStoreAddresses" ship ON ship."storeID" = b."storeID" AND ship."projectPK" = b."projectPK" AND ship.type = 2
LEFT JOIN "UserStoreAddresses" pay ON pay."storeID" = b."storeID" AND pay."projectPK" = b."projectPK" AND pay.type = 1;

-- The user's published personal copies of store books, newest first.
CREATE FUNCTION "PersonalBookDetails"(user_id text) RETURNS TABLE (
    "asOf" timestamp, "projectPK" bigint, "storeID" uuid, "storeOwnerID" text, "bookOwnerID" text,
    "bookPathLowerCase" text, "storePathLowerCase" text, "orderDate" timestamp, "preOrderDate" timestamp,
    "personalProjectPK" bigint, "personalClientID" text, "personalThumbUrl" text, "modifiedOn" timestamp,
    "hardPrice" real, "softPrice" real, "eBookPrice" real) AS $$
    SELECT now()::timestamp, b."projectPK", b."storeID", s."userID", parent."userID", lower(b.path), lower(s.path),
           (SELECT max(x."orderDate") FROM "Orders" x WHERE x."projectPK" = me.pk),
           (SELECT max(x."preOrderDate") FROM "UserProjectStorePreOrders" x WHERE x."projectPK" = b."projectPK" AND x."userID" = user_id),
           me.pk, me."clientID", me."thumbnailURL", me."modificationTimestamp", b."hardRetail", b."softRetail", b."eBookRetail"
    FROM "UserProjects" me
    JOIN "UserProjects" parent ON parent.pk = me."parentProjectPK"
    JOIN "UserProjectStores" b ON b."projectPK" = parent.pk AND b."storeID" = me."storeID"
    JOIN "UserStores" s ON s.id = b."storeID" AND NOT s."isDeleted"
    WHERE me."userID" = user_id AND me."publishedTimestamp" IS NOT NULL
    ORDER BY me."publishedTimestamp" DESC
$$ LANGUAGE sql STABLE;

CREATE FUNCTION "UpdateLastLogin"(user_id text, installation_id text) RETURNS integer AS $$
    UPDATE "Accounts" SET "lastLogin" = now(), "installationID" = coalesce("installationID", installation_id::uuid) WHERE id = user_id;
    SELECT count(*)::integer FROM "Accounts" WHERE id = user_id;
$$ LANGUAGE sql;

-- Unpublishes the user's personal copies of book_id from every store; 0 when one was unpublished, 1 when none was.
CREATE FUNCTION "UnPublishUserProject"(user_id text, book_id bigint) RETURNS integer AS $$
    WITH done AS (
        UPDATE "UserProjects" SET "publishedTimestamp" = NULL, "modificationTimestamp" = now()
        WHERE "userID" = user_id AND "parentProjectPK" = book_id AND "publishedTimestamp" IS NOT NULL RETURNING pk)
    SELECT CASE WHEN EXISTS (SELECT 1 FROM done) THEN 0 ELSE 1 END;
$$ LANGUAGE sql;

CREATE FUNCTION "GetBookTransactions"(book_pk bigint) RETURNS TABLE (
    "orderNumber" text, "orderDate" timestamp, "firstName" text, "lastName" text, "vellevanSKU" text,
    quantity integer, amount real, "orderStatus" smallint) AS $$
    SELECT o."orderNumber", o."orderDate", o."firstName", o."lastName", i."vellevanSKU", i.quantity, i.price * i.quantity, o."orderStatus"
    FROM "Orders" o JOIN "OrderItems" i USING ("orderNumber")
    WHERE o."projectPK" = book_pk
    ORDER BY o."orderDate", o."orderNumber", i.line
$$ LANGUAGE sql STABLE;

-- Whether nothing that a cached segment shows has changed since as_of.
CREATE FUNCTION "BookDataChangedSince"(as_of timestamp) RETURNS TABLE ("storeID" uuid, "projectPK" bigint, "ownerID" text) AS $$
    SELECT s.id, b."projectPK", s."userID" FROM "UserStores" s LEFT JOIN "UserProjectStores" b ON b."storeID" = s.id
    LEFT JOIN "UserProjects" p ON p.pk = b."projectPK"
    WHERE s."modificationTimestamp" > as_of OR b."modificationTimestamp" > as_of OR b."creationTimestamp" > as_of OR p."modificationTimestamp" > as_of
$$ LANGUAGE sql STABLE;
CREATE FUNCTION "PersonalizationChangedSince"(as_of timestamp) RETURNS TABLE ("storeID" uuid, "projectPK" bigint, "ownerID" text) AS $$
    SELECT me."storeID", me."parentProjectPK", me."userID" FROM "UserProjects" me
    WHERE me."parentProjectPK" IS NOT NULL AND me."modificationTimestamp" > as_of
$$ LANGUAGE sql STABLE;
CREATE FUNCTION "ManagementChangedSince"(as_of timestamp) RETURNS TABLE ("storeID" uuid, "projectPK" bigint, "ownerID" text) AS $$
    SELECT o."storeID", o."projectPK", s."userID" FROM "Orders" o LEFT JOIN "UserStores" s ON s.id = o."storeID" WHERE o."orderDate" > as_of
    UNION ALL
    SELECT o."storeID", o."projectPK", s."userID" FROM "UserProjectStorePreOrders" o JOIN "UserStores" s ON s.id = o."storeID" WHERE o."preOrderDate" > as_of
$$ LANGUAGE sql STABLE;

CREATE FUNCTION "IsBookDataCurrentForStore"(id uuid, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "BookDataChangedSince"(as_of) c WHERE c."storeID" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookPersonalizationCurrentForStore"(id uuid, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "PersonalizationChangedSince"(as_of) c WHERE c."storeID" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookManagementCurrentForStore"(id uuid, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "ManagementChangedSince"(as_of) c WHERE c."storeID" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookDataCurrentForID"(id bigint, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "BookDataChangedSince"(as_of) c WHERE c."projectPK" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookPersonalizationCurrentForID"(id bigint, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "PersonalizationChangedSince"(as_of) c WHERE c."projectPK" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookManagementCurrentForID"(id bigint, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "ManagementChangedSince"(as_of) c WHERE c."projectPK" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookDataCurrentForUser"(id text, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "BookDataChangedSince"(as_of) c WHERE c."ownerID" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookPersonalizationCurrentForUser"(id text, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "PersonalizationChangedSince"(as_of) c WHERE c."ownerID" = id) $$ LANGUAGE sql STABLE;
CREATE FUNCTION "IsBookManagementCurrentForUser"(id text, as_of timestamp) RETURNS boolean AS $$ SELECT NOT EXISTS (SELECT 1 FROM "ManagementChangedSince"(as_of) c WHERE c."ownerID" = id) $$ LANGUAGE sql STABLE;

-- Turns the pending pre-orders of a book in a batch (only its eBook ones for an eYearbook release) into orders,
-- queueing an invoice e-mail for each when asked; answers how many were converted.
CREATE FUNCTION "ConvertPreOrders"(project_pk bigint, batch_id uuid, ebook_only boolean, gateway text, send_invoice boolean) RETURNS integer AS $$
    WITH pending AS (
        SELECT * FROM "UserProjectStorePreOrders"
        WHERE "projectPK" = project_pk AND "batchID" = batch_id AND "preOrderStatus" NOT IN (8, 210) AND (NOT ebook_only OR style = 4)),
    orders AS (
        INSERT INTO "Orders" ("orderNumber", "projectPK", "storeID", "userID", "firstName", "lastName", total, "paymentGateway", "paymentResult", "yearbookPaymentProcessor")
        SELECT 'O' || substr("preOrderNumber", 2), "projectPK", "storeID", "userID", "firstName", "lastName", price * quantity,
               coalesce(gateway, "paymentGateway"), "paymentResult", "yearbookPaymentProcessor" FROM pending RETURNING "orderNumber"),
    items AS (
        INSERT INTO "OrderItems" ("orderNumber", line, "vellevanSKU", style, quantity, price)
        SELECT 'O' || substr("preOrderNumber", 2), 1, "vellevanSKU", style, quantity, price FROM pending),
    invoices AS (
        INSERT INTO "UserEmails" ("fromAddress", "toAddresses", subject, "bodyText", "emailType")
        SELECT 'Yearbook Orders<noreply@yearbooks.example>', "emailAddress", 'Invoice for order O' || substr("preOrderNumber", 2),
               'Your pre-order ' || "preOrderNumber" || ' is now order O' || substr("preOrderNumber", 2) || ': ' || quantity || ' x ' || "vellevanSKU" || ', ' || price * quantity,
               'Invoice'
        FROM pending WHERE send_invoice AND "emailAddress" IS NOT NULL),
    converted AS (
        UPDATE "UserProjectStorePreOrders" p SET "preOrderStatus" = 8, "orderNumber" = 'O' || substr(p."preOrderNumber", 2)
        FROM pending WHERE p."preOrderNumber" = pending."preOrderNumber" RETURNING 1)
    SELECT count(*)::integer FROM converted
$$ LANGUAGE sql;

CREATE SCHEMA "VellevanX";

-- The status of the IDD (direct delivery) order of that number, if it is one.
CREATE FUNCTION "VellevanX"."AcctMgmt_GetIDDOrderForCancel"("orderNumber" text) RETURNS TABLE ("orderNumber" text, "orderStatus" smallint) AS $$
    SELECT o."orderNumber", o."orderStatus" FROM "Orders" o WHERE o."orderNumber" = $1 AND o."isIDD"
$$ LANGUAGE sql STABLE;

-- Sets a refund's status (and the gateway's answer); answers the rows changed.
CREATE FUNCTION "CSI_SetRefundStatus"("refundPK" integer, status text, "refundResult" text DEFAULT NULL) RETURNS integer AS $$
    WITH done AS (UPDATE "Refunds" r SET status = $2, "refundResult" = coalesce($3, r."refundResult") WHERE r."refundPK" = $1 RETURNING 1)
    SELECT count(*)::integer FROM done
$$ LANGUAGE sql;
