using Microsoft.Data.Sqlite;


namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    public static class SqliteHelper
    {
        /// <summary>
        /// Формирует строку подключения к базе данных
        /// </summary>
        /// <param name="pathToDatabase">Путь к файлу базы данных</param>
        public static string BuildConnectionString(string pathToDatabase)
        {
            // The path is inserted unquoted, so a path containing ';' would be read as extra
            // connection-string options.
            return $"Data Source={pathToDatabase}";
        }
    }
}
