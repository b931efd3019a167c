-- Stand-in tables of the CMS framework that the file storage reads (SQLite).
CREATE TABLE IF NOT EXISTS "mimetype" (
    "id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "mimetype" VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS "domain" (
    "id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "name" VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS "authorization" (
    "id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "role" VARCHAR(255) NOT NULL,
    "label" VARCHAR(255) NULL,
    "fk_domain" INTEGER NULL
);
