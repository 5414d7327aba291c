/*
 * Builds the text that Program appends to a log file before logging starts.
 */
namespace App.Interfaces
{
    public interface ILogFileHeaderProvider
    {
        string BuildHeader(string logFilePath);
    }
}
