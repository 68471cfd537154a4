namespace Jallenix.Interface.Database;

public interface ILearnerDatabaseBackupService
{
    /// <summary>
    /// Writes a consistent snapshot of the learner database to the path.
    /// </summary>
    Task CreateBackupAsync(string destinationPath, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the learner database with the file; throws InvalidDataException, with a message a
    /// learner can read, when it is not a valid learner backup.
    /// </summary>
    Task RestoreAsync(string sourcePath, CancellationToken cancellationToken);
}
