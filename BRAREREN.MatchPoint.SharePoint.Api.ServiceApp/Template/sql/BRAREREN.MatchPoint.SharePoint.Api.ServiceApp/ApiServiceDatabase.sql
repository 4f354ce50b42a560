-- The service application's database (SQLite stands in for SQL Server): the tables of the config store
-- (EF Core ConfigStoreDbContext) and of the EF6 contexts ProvisioningDbContext, GovernanceDbContext,
-- MetadataDbContext and WorkspacesDbContext. All share the Tenants table. Values are stored as EF Core's
-- SQLite provider stores them: DateTime, Guid and decimal as TEXT, bool and enums as INTEGER, byte[] as BLOB.

CREATE TABLE "Tenants" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Tenants" PRIMARY KEY AUTOINCREMENT,
    "TenantId" TEXT NOT NULL,
    "SubscriptionType" INTEGER NOT NULL,
    "Registered" TEXT NOT NULL,
    "ValidUntil" TEXT NOT NULL,
    "Modified" TEXT NULL,
    "SubscriptionManager" TEXT NULL,
    "GovernanceFeatures" INTEGER NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX "IX_Tenants_TenantId" ON "Tenants" ("TenantId");

-- Config store (EF Core)
CREATE TABLE "Configs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Configs" PRIMARY KEY AUTOINCREMENT,
    "Key" TEXT NOT NULL,
    "TenantId" INTEGER NOT NULL,
    "Value" TEXT NOT NULL,
    "ChangeToken" TEXT NULL,
    "Version" TEXT NULL,
    "Created" TEXT NOT NULL,
    "VersionNumber" INTEGER NOT NULL,
    CONSTRAINT "FK_Configs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
);
CREATE INDEX "IX_Configs_TenantId" ON "Configs" ("TenantId");

CREATE TABLE "UserConfigs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_UserConfigs" PRIMARY KEY AUTOINCREMENT,
    "UserId" TEXT NULL,
    "ConfigId" INTEGER NULL,
    CONSTRAINT "FK_UserConfigs_Configs_ConfigId" FOREIGN KEY ("ConfigId") REFERENCES "Configs" ("Id") ON DELETE RESTRICT
);
CREATE INDEX "IX_UserConfigs_ConfigId" ON "UserConfigs" ("ConfigId");

CREATE TABLE "ProxyModificators" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ProxyModificators" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "Pattern" TEXT NULL,
    "Replacement" TEXT NULL,
    "ModificatorType" INTEGER NOT NULL,
    CONSTRAINT "FK_ProxyModificators_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
);
CREATE INDEX "IX_ProxyModificators_TenantId" ON "ProxyModificators" ("TenantId");

-- Provisioning (EF6)
CREATE TABLE "ProvisioningJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ProvisioningJobs" PRIMARY KEY AUTOINCREMENT,
    "Status" INTEGER NOT NULL,
    "Creator" TEXT NULL,
    "CreatedDate" TEXT NOT NULL,
    "FinishedDate" TEXT NULL,
    "ProvisioningInformation" TEXT NULL,
    "TargetWebUrl" TEXT NOT NULL,
    "TemplateWebUrl" TEXT NOT NULL,
    "TemplateContainer" TEXT NOT NULL,
    "TemplateName" TEXT NOT NULL,
    "ParametersValue" TEXT NULL,
    "TenantId" INTEGER NOT NULL,
    CONSTRAINT "FK_ProvisioningJobs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id") ON DELETE CASCADE
);
CREATE INDEX "IX_ProvisioningJobs_TenantId" ON "ProvisioningJobs" ("TenantId");

-- Governance: publishing (EF6)
CREATE TABLE "PublishingResources" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PublishingResources" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceUrl" TEXT NULL,
    "ResourceId" TEXT NULL,
    "ResourceUniqueId" TEXT NULL,
    "ChangeToken" TEXT NULL,
    "LastProcessedOn" TEXT NULL,
    "WebHookSubscriptionId" TEXT NULL,
    "WebHookExpirationDate" TEXT NULL,
    "HasReachedMaintenanceErrorThreshold" INTEGER NOT NULL,
    CONSTRAINT "FK_PublishingResources_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE INDEX "IX_PublishingResources_TenantId" ON "PublishingResources" ("TenantId");

CREATE TABLE "PublishingItems" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PublishingItems" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceId" INTEGER NOT NULL,
    "ItemId" INTEGER NOT NULL,
    "PublishDate" TEXT NULL,
    "UnpublishDate" TEXT NULL,
    "IsPublished" INTEGER NOT NULL,
    CONSTRAINT "FK_PublishingItems_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_PublishingItems_PublishingResources_ResourceId" FOREIGN KEY ("ResourceId") REFERENCES "PublishingResources" ("Id")
);
CREATE INDEX "IX_PublishingItems_TenantId" ON "PublishingItems" ("TenantId");
CREATE INDEX "IX_PublishingItems_ResourceId" ON "PublishingItems" ("ResourceId");

CREATE TABLE "PublishingMaintenanceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PublishingMaintenanceJobs" PRIMARY KEY AUTOINCREMENT,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "HasErrors" INTEGER NOT NULL
);

CREATE TABLE "PublishingTenantMaintenanceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PublishingTenantMaintenanceJobs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "ResultJson" TEXT NULL,
    "ItemsProcessed" INTEGER NOT NULL,
    "ItemsFailed" INTEGER NOT NULL,
    "MaintenanceJobId" INTEGER NOT NULL,
    CONSTRAINT "FK_PublishingTenantMaintenanceJobs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_PublishingTenantMaintenanceJobs_PublishingMaintenanceJobs_MaintenanceJobId" FOREIGN KEY ("MaintenanceJobId") REFERENCES "PublishingMaintenanceJobs" ("Id")
);
CREATE INDEX "IX_PublishingTenantMaintenanceJobs_TenantId" ON "PublishingTenantMaintenanceJobs" ("TenantId");
CREATE INDEX "IX_PublishingTenantMaintenanceJobs_MaintenanceJobId" ON "PublishingTenantMaintenanceJobs" ("MaintenanceJobId");

CREATE TABLE "PublishingResourceMaintenanceErrors" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PublishingResourceMaintenanceErrors" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceId" INTEGER NOT NULL,
    "IsArchived" INTEGER NOT NULL,
    "Message" TEXT NULL,
    "StackTrace" TEXT NULL,
    "Date" TEXT NOT NULL,
    CONSTRAINT "FK_PublishingResourceMaintenanceErrors_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_PublishingResourceMaintenanceErrors_PublishingResources_ResourceId" FOREIGN KEY ("ResourceId") REFERENCES "PublishingResources" ("Id")
);
CREATE INDEX "IX_PublishingResourceMaintenanceErrors_TenantId" ON "PublishingResourceMaintenanceErrors" ("TenantId");
CREATE INDEX "IX_PublishingResourceMaintenanceErrors_ResourceId" ON "PublishingResourceMaintenanceErrors" ("ResourceId");

-- Governance: revisions (EF6)
CREATE TABLE "RevisionsResources" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_RevisionsResources" PRIMARY KEY AUTOINCREMENT,
    "RevisionInterval" INTEGER NOT NULL,
    "TenantId" INTEGER NOT NULL,
    "ResourceUrl" TEXT NULL,
    "ResourceId" TEXT NULL,
    "ResourceUniqueId" TEXT NULL,
    "ChangeToken" TEXT NULL,
    "LastProcessedOn" TEXT NULL,
    "WebHookSubscriptionId" TEXT NULL,
    "WebHookExpirationDate" TEXT NULL,
    "HasReachedMaintenanceErrorThreshold" INTEGER NOT NULL,
    CONSTRAINT "FK_RevisionsResources_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE INDEX "IX_RevisionsResources_TenantId" ON "RevisionsResources" ("TenantId");

CREATE TABLE "RevisionsItems" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_RevisionsItems" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceId" INTEGER NOT NULL,
    "ItemId" INTEGER NOT NULL,
    "LastRevisionDate" TEXT NULL,
    "NextRevisionDate" TEXT NULL,
    "RevisionInterval" INTEGER NULL,
    "IsPublished" INTEGER NOT NULL,
    "IsDeleted" INTEGER NOT NULL,
    "RecycleBinGuid" TEXT NULL,
    CONSTRAINT "FK_RevisionsItems_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_RevisionsItems_RevisionsResources_ResourceId" FOREIGN KEY ("ResourceId") REFERENCES "RevisionsResources" ("Id")
);
CREATE INDEX "IX_RevisionsItems_TenantId" ON "RevisionsItems" ("TenantId");
CREATE INDEX "IX_RevisionsItems_ResourceId" ON "RevisionsItems" ("ResourceId");

CREATE TABLE "RevisionsMaintenanceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_RevisionsMaintenanceJobs" PRIMARY KEY AUTOINCREMENT,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "HasErrors" INTEGER NOT NULL
);

CREATE TABLE "RevisionsTenantMaintenanceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_RevisionsTenantMaintenanceJobs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "ResultJson" TEXT NULL,
    "ItemsProcessed" INTEGER NOT NULL,
    "ItemsFailed" INTEGER NOT NULL,
    "MaintenanceJobId" INTEGER NOT NULL,
    CONSTRAINT "FK_RevisionsTenantMaintenanceJobs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_RevisionsTenantMaintenanceJobs_RevisionsMaintenanceJobs_MaintenanceJobId" FOREIGN KEY ("MaintenanceJobId") REFERENCES "RevisionsMaintenanceJobs" ("Id")
);
CREATE INDEX "IX_RevisionsTenantMaintenanceJobs_TenantId" ON "RevisionsTenantMaintenanceJobs" ("TenantId");
CREATE INDEX "IX_RevisionsTenantMaintenanceJobs_MaintenanceJobId" ON "RevisionsTenantMaintenanceJobs" ("MaintenanceJobId");

CREATE TABLE "RevisionsResourceMaintenanceErrors" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_RevisionsResourceMaintenanceErrors" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceId" INTEGER NOT NULL,
    "IsArchived" INTEGER NOT NULL,
    "Message" TEXT NULL,
    "StackTrace" TEXT NULL,
    "Date" TEXT NOT NULL,
    CONSTRAINT "FK_RevisionsResourceMaintenanceErrors_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_RevisionsResourceMaintenanceErrors_RevisionsResources_ResourceId" FOREIGN KEY ("ResourceId") REFERENCES "RevisionsResources" ("Id")
);
CREATE INDEX "IX_RevisionsResourceMaintenanceErrors_TenantId" ON "RevisionsResourceMaintenanceErrors" ("TenantId");
CREATE INDEX "IX_RevisionsResourceMaintenanceErrors_ResourceId" ON "RevisionsResourceMaintenanceErrors" ("ResourceId");

-- Metadata (EF6)
CREATE TABLE "MetadataConfigs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_MetadataConfigs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "Value" TEXT NULL,
    "Key" TEXT NOT NULL,
    CONSTRAINT "FK_MetadataConfigs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE UNIQUE INDEX "IX_MetadataConfigs_Key_TenantId" ON "MetadataConfigs" ("Key", "TenantId");

CREATE TABLE "UrlAssignments" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_UrlAssignments" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ContainerUrl" TEXT NULL,
    "ConfigId" INTEGER NOT NULL,
    "IsDeleted" INTEGER NOT NULL,
    CONSTRAINT "FK_UrlAssignments_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_UrlAssignments_MetadataConfigs_ConfigId" FOREIGN KEY ("ConfigId") REFERENCES "MetadataConfigs" ("Id") ON DELETE CASCADE
);
CREATE INDEX "IX_UrlAssignments_TenantId" ON "UrlAssignments" ("TenantId");
CREATE INDEX "IX_UrlAssignments_ConfigId" ON "UrlAssignments" ("ConfigId");

CREATE TABLE "Resources" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Resources" PRIMARY KEY AUTOINCREMENT,
    "UrlAssignmentId" INTEGER NOT NULL,
    "ResourceType" INTEGER NOT NULL,
    "LastProcessedJobId" INTEGER NULL,
    "TenantId" INTEGER NOT NULL,
    "ResourceUrl" TEXT NOT NULL,
    "ResourceId" TEXT NOT NULL,
    "ResourceUniqueId" TEXT NOT NULL,
    "ChangeToken" TEXT NULL,
    "LastProcessedOn" TEXT NULL,
    "WebHookSubscriptionId" TEXT NULL,
    "WebHookExpirationDate" TEXT NULL,
    "HasReachedMaintenanceErrorThreshold" INTEGER NOT NULL,
    CONSTRAINT "FK_Resources_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_Resources_UrlAssignments_UrlAssignmentId" FOREIGN KEY ("UrlAssignmentId") REFERENCES "UrlAssignments" ("Id") ON DELETE CASCADE
);
CREATE UNIQUE INDEX "IX_Resources_ResourceUrl_UrlAssignmentId" ON "Resources" ("ResourceUrl", "UrlAssignmentId");
CREATE INDEX "IX_Resources_TenantId" ON "Resources" ("TenantId");

CREATE TABLE "Jobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Jobs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "TargetUrl" TEXT NULL,
    "UrlAssignmentId" INTEGER NOT NULL,
    "JobMode" INTEGER NOT NULL,
    "ResultJson" TEXT NULL,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "HasException" INTEGER NOT NULL,
    "FailedItemsCount" INTEGER NOT NULL,
    "IsDryRun" INTEGER NOT NULL,
    CONSTRAINT "FK_Jobs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_Jobs_UrlAssignments_UrlAssignmentId" FOREIGN KEY ("UrlAssignmentId") REFERENCES "UrlAssignments" ("Id") ON DELETE CASCADE
);
CREATE INDEX "IX_Jobs_TenantId" ON "Jobs" ("TenantId");
CREATE INDEX "IX_Jobs_UrlAssignmentId" ON "Jobs" ("UrlAssignmentId");

CREATE TABLE "ResourceTriggers" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ResourceTriggers" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceId" INTEGER NOT NULL,
    "JobId" INTEGER NULL,
    "CreatedOn" TEXT NOT NULL,
    "ProcessedOn" TEXT NULL,
    CONSTRAINT "FK_ResourceTriggers_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_ResourceTriggers_Resources_ResourceId" FOREIGN KEY ("ResourceId") REFERENCES "Resources" ("Id") ON DELETE CASCADE,
    CONSTRAINT "FK_ResourceTriggers_Jobs_JobId" FOREIGN KEY ("JobId") REFERENCES "Jobs" ("Id")
);
CREATE INDEX "IX_ResourceTriggers_TenantId" ON "ResourceTriggers" ("TenantId");
CREATE INDEX "IX_ResourceTriggers_ResourceId" ON "ResourceTriggers" ("ResourceId");
CREATE INDEX "IX_ResourceTriggers_JobId" ON "ResourceTriggers" ("JobId");

CREATE TABLE "MetadataMaintenanceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_MetadataMaintenanceJobs" PRIMARY KEY AUTOINCREMENT,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "HasErrors" INTEGER NOT NULL
);

CREATE TABLE "MetadataTenantMaintenanceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_MetadataTenantMaintenanceJobs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "StartedDate" TEXT NULL,
    "CompletedDate" TEXT NULL,
    "ResultJson" TEXT NULL,
    "ItemsProcessed" INTEGER NOT NULL,
    "ItemsFailed" INTEGER NOT NULL,
    "MaintenanceJobId" INTEGER NOT NULL,
    CONSTRAINT "FK_MetadataTenantMaintenanceJobs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_MetadataTenantMaintenanceJobs_MetadataMaintenanceJobs_MaintenanceJobId" FOREIGN KEY ("MaintenanceJobId") REFERENCES "MetadataMaintenanceJobs" ("Id")
);
CREATE INDEX "IX_MetadataTenantMaintenanceJobs_TenantId" ON "MetadataTenantMaintenanceJobs" ("TenantId");
CREATE INDEX "IX_MetadataTenantMaintenanceJobs_MaintenanceJobId" ON "MetadataTenantMaintenanceJobs" ("MaintenanceJobId");

CREATE TABLE "MetadataResourceMaintenanceErrors" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_MetadataResourceMaintenanceErrors" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "ResourceId" INTEGER NOT NULL,
    "IsArchived" INTEGER NOT NULL,
    "Message" TEXT NULL,
    "StackTrace" TEXT NULL,
    "Date" TEXT NOT NULL,
    CONSTRAINT "FK_MetadataResourceMaintenanceErrors_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_MetadataResourceMaintenanceErrors_Resources_ResourceId" FOREIGN KEY ("ResourceId") REFERENCES "Resources" ("Id")
);
CREATE INDEX "IX_MetadataResourceMaintenanceErrors_TenantId" ON "MetadataResourceMaintenanceErrors" ("TenantId");
CREATE INDEX "IX_MetadataResourceMaintenanceErrors_ResourceId" ON "MetadataResourceMaintenanceErrors" ("ResourceId");

-- Workspaces (EF6)
CREATE TABLE "WorkspaceTypeConfigs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_WorkspaceTypeConfigs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "TypeKey" TEXT NULL,
    "Version" INTEGER NOT NULL,
    "Value" TEXT NULL,
    "Modified" TEXT NULL,
    "IsApprovalEnabled" INTEGER NOT NULL,
    CONSTRAINT "FK_WorkspaceTypeConfigs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE INDEX "IX_WorkspaceTypeConfigs_TenantId" ON "WorkspaceTypeConfigs" ("TenantId");

CREATE TABLE "WorkspaceJobs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_WorkspaceJobs" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "WorkspaceUrl" TEXT NULL,
    "WorkspaceTypeConfigId" INTEGER NOT NULL,
    "Creator" TEXT NULL,
    "Status" INTEGER NOT NULL,
    "CreatedDate" TEXT NOT NULL,
    "FinishedDate" TEXT NULL,
    "WorkspaceInformation" TEXT NULL,
    CONSTRAINT "FK_WorkspaceJobs_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_WorkspaceJobs_WorkspaceTypeConfigs_WorkspaceTypeConfigId" FOREIGN KEY ("WorkspaceTypeConfigId") REFERENCES "WorkspaceTypeConfigs" ("Id")
);
CREATE INDEX "IX_WorkspaceJobs_TenantId" ON "WorkspaceJobs" ("TenantId");
CREATE INDEX "IX_WorkspaceJobs_WorkspaceTypeConfigId" ON "WorkspaceJobs" ("WorkspaceTypeConfigId");

CREATE TABLE "Identities" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Identities" PRIMARY KEY AUTOINCREMENT,
    "Claim" TEXT NULL,
    "Key" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "Type" INTEGER NOT NULL,
    "TenantId" INTEGER NOT NULL,
    CONSTRAINT "FK_Identities_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE UNIQUE INDEX "IX_Identities_Key_Type_TenantId" ON "Identities" ("Key", "Type", "TenantId");

CREATE TABLE "Roles" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Roles" PRIMARY KEY AUTOINCREMENT,
    "RoleKey" TEXT NOT NULL,
    "Label" TEXT NULL,
    "Mask" INTEGER NOT NULL,
    "TenantId" INTEGER NOT NULL,
    CONSTRAINT "FK_Roles_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE UNIQUE INDEX "IX_Roles_RoleKey_TenantId" ON "Roles" ("RoleKey", "TenantId");

CREATE TABLE "Assignments" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Assignments" PRIMARY KEY AUTOINCREMENT,
    "RoleId" INTEGER NOT NULL,
    "IdentityId" INTEGER NOT NULL,
    "WorkspaceTypeConfigId" INTEGER NULL,
    "TenantId" INTEGER NOT NULL,
    CONSTRAINT "FK_Assignments_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_Assignments_Roles_RoleId" FOREIGN KEY ("RoleId") REFERENCES "Roles" ("Id") ON DELETE CASCADE,
    CONSTRAINT "FK_Assignments_Identities_IdentityId" FOREIGN KEY ("IdentityId") REFERENCES "Identities" ("Id") ON DELETE CASCADE,
    CONSTRAINT "FK_Assignments_WorkspaceTypeConfigs_WorkspaceTypeConfigId" FOREIGN KEY ("WorkspaceTypeConfigId") REFERENCES "WorkspaceTypeConfigs" ("Id")
);
CREATE UNIQUE INDEX "IX_Assignments_TenantId_IdentityId_RoleId_WorkspaceTypeConfigId" ON "Assignments" ("TenantId", "IdentityId", "RoleId", "WorkspaceTypeConfigId");

CREATE TABLE "Counters" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Counters" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "Value" INTEGER NOT NULL,
    "Key" TEXT NULL,
    "RowVersion" BLOB NOT NULL,
    CONSTRAINT "FK_Counters_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id")
);
CREATE INDEX "IX_Counters_TenantId" ON "Counters" ("TenantId");

CREATE TABLE "WorkspaceRequests" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_WorkspaceRequests" PRIMARY KEY AUTOINCREMENT,
    "TenantId" INTEGER NOT NULL,
    "Guid" TEXT NOT NULL,
    "Created" TEXT NULL,
    "Value" TEXT NOT NULL,
    "WorkspaceUrl" TEXT NULL,
    "WorkspaceTypeConfigId" INTEGER NOT NULL,
    "RequestorId" INTEGER NOT NULL,
    "ReviewerId" INTEGER NULL,
    "Modified" TEXT NULL,
    "ApprovalState" INTEGER NOT NULL,
    "Comment" TEXT NULL,
    CONSTRAINT "FK_WorkspaceRequests_Tenants_TenantId" FOREIGN KEY ("TenantId") REFERENCES "Tenants" ("Id"),
    CONSTRAINT "FK_WorkspaceRequests_WorkspaceTypeConfigs_WorkspaceTypeConfigId" FOREIGN KEY ("WorkspaceTypeConfigId") REFERENCES "WorkspaceTypeConfigs" ("Id"),
    CONSTRAINT "FK_WorkspaceRequests_Identities_RequestorId" FOREIGN KEY ("RequestorId") REFERENCES "Identities" ("Id"),
    CONSTRAINT "FK_WorkspaceRequests_Identities_ReviewerId" FOREIGN KEY ("ReviewerId") REFERENCES "Identities" ("Id")
);
CREATE INDEX "IX_WorkspaceRequests_TenantId" ON "WorkspaceRequests" ("TenantId");
CREATE INDEX "IX_WorkspaceRequests_WorkspaceTypeConfigId" ON "WorkspaceRequests" ("WorkspaceTypeConfigId");
CREATE INDEX "IX_WorkspaceRequests_RequestorId" ON "WorkspaceRequests" ("RequestorId");
CREATE INDEX "IX_WorkspaceRequests_ReviewerId" ON "WorkspaceRequests" ("ReviewerId");
