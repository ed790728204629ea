using System.IO;
using LiteDB;

namespace Brarovo.Front.Api.LightningKVS.Helpers;

/// <summary>
/// Вспомогательный класс для создания экземпляра LiteDatabase
/// </summary>
public class LiteDatabaseHelper
{
    /// <summary>
    /// Создать экземпляр LiteDatabase по указанному имени файла и типу подключения
    /// </summary>
    /// <param name="filename">Путь к файлу</param>
    /// <param name="connType"> Тип подключения</param>
    public LiteDatabase CreateDatabase(string filename, ConnectionType connType = ConnectionType.Shared)
    {
        EnsureDirectoryExists(filename);
        
        return new LiteDatabase(new ConnectionString
        {
            Filename = filename,
            Connection = connType
        });
    }

    private static void EnsureDirectoryExists(string filePath)
    {
        var directoryPath = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(directoryPath))
            return;
        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);
    }
}
