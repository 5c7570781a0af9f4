namespace Alrato.CAD.Kit.Files.BackupHistory.Models;

public enum BackupKind { CompletedAutoSave, BeforeSave, PreSaveOriginal }

public enum BackupStepStatus { Succeeded, Failed, Cancelled, Skipped }

/// <summary>Points in one backup run where the service reports progress, in the order they are reached.</summary>
public enum BackupCheckpoint { SourceLocked, CopyBlockWritten, BeforeMetadata, MetadataBlockWritten, AfterMetadata, BeforePublish, AfterPublish, BeforeIndexUpdate, BeforeDeleteEntry, BeforeCleanup }
