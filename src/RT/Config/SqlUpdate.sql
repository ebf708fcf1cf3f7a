CREATE TABLE IF NOT EXISTS "RecipeRunHistory" (
    "RecipeRunGuid" text PRIMARY KEY,
    "RecipeName" text,
    "UserDefinedId" text,
    "ProcessBeginTime" timestamp,
    "ProcessEndTime" timestamp,
    "SusceptorStatus" text
);
CREATE TABLE IF NOT EXISTS "LeakCheckResult" (
    "Id" text PRIMARY KEY,
    "CheckTime" timestamp,
    "CheckSeconds" integer,
    "BeginPressure" real,
    "EndPressure" real,
    "LeakRate" real
);
