-- Tables of the file storage, as FileStorageFields and FileStorageAccessFields describe them (SQLite).
CREATE TABLE IF NOT EXISTS "mod_files" (
    "id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "pk_id" INTEGER NULL,
    "pk_history" INTEGER NULL,
    "name" VARCHAR(255) NULL,
    "description" VARCHAR(1500) NULL,
    "nodetype" INTEGER NULL,
    "fk_mimetype" INTEGER NULL,
    "fk_account" INTEGER NULL,
    "fk_owner_group" INTEGER NULL,
    "ownership_role" INTEGER NULL,
    "rev" INTEGER NULL,
    "deleted" INTEGER NULL,
    "length" INTEGER NULL,
    "date_created" DATETIME NULL,
    "datemod" DATETIME NULL,
    "date_published" DATETIME NULL,
    "sem_version" VARCHAR(32) NULL
);

CREATE TABLE IF NOT EXISTS "mod_files_access" (
    "id" INTEGER PRIMARY KEY AUTOINCREMENT,
    "fk_mod_files" INTEGER NULL,
    "fk_account" INTEGER NULL,
    "fk_authorization" INTEGER NULL,
    "access" INTEGER NULL,
    "inherit" INTEGER NULL,
    "date_created" DATETIME NULL,
    "date_modified" DATETIME NULL
);
