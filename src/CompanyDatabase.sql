-- Company database of the workflow host: the tables, then one batch per stored procedure.
-- Batches end with a line "GO". Header statuses: 1 Executing, 2 Completed, 3 Error, 4 Canceled;
-- activity statuses: 201 Executing, 202 Completed, 203 Canceled, 204 Error; workflow service
-- statuses: 100 Started, 101 Stopped, 102 Faulted, 103 SafeMode.
CREATE TABLE WorkflowMaster (
    WorkflowName nvarchar NOT NULL PRIMARY KEY,
    Description nvarchar, KeyDescription nvarchar, BaseAddress nvarchar, Source nvarchar,
    DefaultContract nvarchar, Status int, DateCreated datetime, DateDeployed datetime,
    StartDate datetime, EndDate datetime, Version nvarchar, PersistSummary nvarchar)
GO
CREATE TABLE OldWorkflowVersions (
    WorkflowName nvarchar NOT NULL, Version nvarchar NOT NULL,
    Description nvarchar, KeyDescription nvarchar, BaseAddress nvarchar, Source nvarchar,
    DefaultContract nvarchar, Status int, DateCreated datetime, DateDeployed datetime,
    StartDate datetime, EndDate datetime,
    PRIMARY KEY (WorkflowName, Version))
GO
CREATE TABLE TrackingHeader (
    InstanceId uniqueidentifier, WorkflowName nvarchar NOT NULL, KeyId nvarchar NOT NULL,
    Version nvarchar, Status int, StartDate datetime, EndDate datetime, Operator nvarchar,
    PRIMARY KEY (WorkflowName, KeyId))
GO
CREATE TABLE TrackingDetail (
    WorkflowName nvarchar NOT NULL, KeyId nvarchar NOT NULL, ActivityInstanceId int NOT NULL,
    ActivityNumber nvarchar, ActivityDescription nvarchar, ActivityType nvarchar, Operator nvarchar,
    Status int, ActivityStartDate datetime, ActivityEndDate datetime)
GO
CREATE TABLE TrackingDetailVariables (
    WorkflowName nvarchar NOT NULL, KeyId nvarchar NOT NULL, ActivityInstanceId int NOT NULL,
    Name nvarchar NOT NULL, Value nvarchar)
GO
CREATE TABLE WorkflowPersistanceSummary (
    PersistIndex varbinary NOT NULL PRIMARY KEY, PersistData nvarchar, PersistDate datetime,
    PersistIncrement int)
GO
CREATE TABLE WorkflowInstancesSummary (
    WorkflowName nvarchar NOT NULL PRIMARY KEY, Instances int, BELMEVELReceives int,
    ExternalReceives int, PersistSummary nvarchar, WorkflowDate datetime, PersistIndex varbinary)
GO
CREATE TABLE WorkflowInstancesDetail (
    WorkflowName nvarchar NOT NULL, WorkflowDate nvarchar NOT NULL, Instances int,
    BELMEVELReceives int, ExternalReceives int, PersistSummary nvarchar,
    PRIMARY KEY (WorkflowName, WorkflowDate))
GO
CREATE PROCEDURE GetWorkflowService AS
SELECT * FROM WorkflowMaster WHERE WorkflowName = @WorkflowName;
GO
CREATE PROCEDURE GetAllWorkflowServices AS
SELECT WorkflowName FROM WorkflowMaster ORDER BY WorkflowName;
GO
-- Transactions counts the messages that reached the workflow.
CREATE PROCEDURE GetWorkflowsSummary AS
SELECT M.WorkflowName, M.Description, M.Version,
    COALESCE(S.BELMEVELReceives, 0) + COALESCE(S.ExternalReceives, 0) AS Transactions
FROM WorkflowMaster M LEFT JOIN WorkflowInstancesSummary S ON S.WorkflowName = M.WorkflowName
ORDER BY M.WorkflowName;
GO
-- Answers the number of rows added.
CREATE PROCEDURE AddWorkflowService AS
INSERT INTO WorkflowMaster (WorkflowName, Description, KeyDescription, BaseAddress, Source, DefaultContract,
    Status, DateCreated, DateDeployed, StartDate, Version, PersistSummary)
VALUES (@WorkflowName, @Description, @KeyDescription, @BaseAddress, @Source, @DefaultContract,
    @Status, @DateCreated, @DateDeployed, @StartDate, @Version, @PersistSummary);
SELECT changes();
GO
CREATE PROCEDURE RemoveWorkflowService AS
DELETE FROM WorkflowMaster WHERE WorkflowName = @WorkflowName;
GO
CREATE PROCEDURE ClearWorkflowServices AS
DELETE FROM WorkflowMaster;
DELETE FROM OldWorkflowVersions;
GO
CREATE PROCEDURE AddWorkflowOldVersion AS
INSERT OR REPLACE INTO OldWorkflowVersions (WorkflowName, Version, Description, KeyDescription, BaseAddress,
    Source, DefaultContract, Status, DateCreated, DateDeployed, StartDate)
VALUES (@WorkflowName, @Version, @Description, @KeyDescription, @BaseAddress,
    @Source, @DefaultContract, @Status, @DateCreated, @DateDeployed, @StartDate);
GO
CREATE PROCEDURE GetOldWorkflowVersions AS
SELECT * FROM OldWorkflowVersions WHERE WorkflowName = @WorkflowName ORDER BY Version;
GO
CREATE PROCEDURE StartWorkflowService AS
UPDATE WorkflowMaster SET Status = @Status, StartDate = @StartDate, DefaultContract = @DefaultContract
WHERE WorkflowName = @WorkflowName AND Version = @Version;
UPDATE OldWorkflowVersions SET Status = @Status, StartDate = @StartDate, DefaultContract = @DefaultContract
WHERE WorkflowName = @WorkflowName AND Version = @Version;
GO
CREATE PROCEDURE StopWorkflowService AS
UPDATE WorkflowMaster SET Status = @Status, EndDate = @EndDate WHERE WorkflowName = @WorkflowName AND Version = @Version;
UPDATE OldWorkflowVersions SET Status = @Status, EndDate = @EndDate WHERE WorkflowName = @WorkflowName AND Version = @Version;
GO
-- A retired old version is not started again; the current version is only stopped.
CREATE PROCEDURE RetireWorkflowService AS
UPDATE WorkflowMaster SET Status = @Status, EndDate = @EndDate WHERE WorkflowName = @WorkflowName AND Version = @Version;
DELETE FROM OldWorkflowVersions WHERE WorkflowName = @WorkflowName AND Version = @Version;
GO
-- Versions left started or faulted: the service stopped while they ran, or they failed to start.
CREATE PROCEDURE GetPossibleErrorWorkflows AS
SELECT WorkflowName, Version FROM WorkflowMaster WHERE Status IN (100, 102)
UNION ALL
SELECT WorkflowName, Version FROM OldWorkflowVersions WHERE Status IN (100, 102);
GO
CREATE PROCEDURE GetWorkflowPersistanceSummary AS
SELECT PersistData FROM WorkflowPersistanceSummary WHERE PersistIndex = @PersistIndex;
GO
CREATE PROCEDURE UpdateWorkflowPersistanceSummary AS
INSERT OR IGNORE INTO WorkflowPersistanceSummary (PersistIndex, PersistIncrement) VALUES (@PersistIndex, 0);
UPDATE WorkflowPersistanceSummary SET PersistData = @PersistData, PersistDate = @PersistDate,
    PersistIncrement = PersistIncrement + @PersistIncrement
WHERE PersistIndex = @PersistIndex;
GO
CREATE PROCEDURE GetWorkflowInstancesSummary AS
SELECT PersistSummary FROM WorkflowInstancesSummary WHERE WorkflowName = @WorkflowName;
GO
CREATE PROCEDURE UpdateWorkflowInstancesSummary AS
INSERT OR REPLACE INTO WorkflowInstancesSummary (WorkflowName, Instances, BELMEVELReceives, ExternalReceives,
    PersistSummary, WorkflowDate, PersistIndex)
VALUES (@WorkflowName, @Instances, @BELMEVELReceives, @ExternalReceives, @PersistSummary, @WorkflowDate, @PersistIndex);
GO
CREATE PROCEDURE GetWorkflowInstancesDetail AS
SELECT PersistSummary FROM WorkflowInstancesDetail WHERE WorkflowName = @WorkflowName AND WorkflowDate = @WorkflowDate;
GO
CREATE PROCEDURE UpdateWorkflowInstancesDetail AS
INSERT OR REPLACE INTO WorkflowInstancesDetail (WorkflowName, WorkflowDate, Instances, BELMEVELReceives,
    ExternalReceives, PersistSummary)
VALUES (@WorkflowName, @WorkflowDate, @Instances, @BELMEVELReceives, @ExternalReceives, @PersistSummary);
GO
CREATE PROCEDURE GetTrackingHeaderVersion AS
SELECT Version FROM TrackingHeader WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId;
GO
CREATE PROCEDURE GetWorkflowEndDate AS
SELECT StartDate, EndDate FROM TrackingHeader WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId;
GO
CREATE PROCEDURE GetTrackingDetails AS
SELECT * FROM TrackingDetail WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId ORDER BY ActivityInstanceId;
GO
-- The latest activity of the instance.
CREATE PROCEDURE GetCurrentWorkflowActivity AS
SELECT ActivityDescription, Status FROM TrackingDetail WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId
ORDER BY ActivityInstanceId DESC LIMIT 1;
GO
-- Instances whose latest activity is @CurrentActivity, with that activity's status as text.
CREATE PROCEDURE GetWorkflowInstancesOnCurrentActivity AS
SELECT D.KeyId, CAST(D.Status AS TEXT) AS Status FROM TrackingDetail D
WHERE D.WorkflowName = @WorkflowName AND D.ActivityDescription = @CurrentActivity
    AND D.ActivityInstanceId = (SELECT MAX(C.ActivityInstanceId) FROM TrackingDetail C
        WHERE C.WorkflowName = D.WorkflowName AND C.KeyId = D.KeyId)
ORDER BY D.KeyId;
GO
-- The latest value of each variable of the instance.
CREATE PROCEDURE GetLatestTrackingDetailVariables AS
SELECT V.Name, V.Value FROM TrackingDetailVariables V
WHERE V.WorkflowName = @WorkflowName AND V.KeyId = @KeyId
    AND V.ActivityInstanceId = (SELECT MAX(W.ActivityInstanceId) FROM TrackingDetailVariables W
        WHERE W.WorkflowName = V.WorkflowName AND W.KeyId = V.KeyId AND W.Name = V.Name)
ORDER BY V.Name;
GO
CREATE PROCEDURE GetWorkflowVariable AS
SELECT Value FROM TrackingDetailVariables WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId AND Name = @Name
ORDER BY ActivityInstanceId DESC LIMIT 1;
GO
CREATE PROCEDURE UpdateWorkflowTerminated AS
UPDATE TrackingHeader SET Status = 4, EndDate = @CompletedTime, Operator = @Operator
WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId;
GO
CREATE PROCEDURE SetWorkflowResumed AS
UPDATE TrackingHeader SET Status = 1 WHERE WorkflowName = @WorkflowName AND KeyId = @KeyId;
GO
