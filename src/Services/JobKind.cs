namespace TorroLio.Services;

/// <summary>
/// Discriminator for the three kinds of background job the app runs.
/// </summary>
public enum JobKind { Upload, Download, BackupFile }
