using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    /// <summary>
    /// Утилита для загрузки нативной библиотеки SQLite
    /// </summary>
    public static class NativeSqliteLoader
    {
        /// <summary>
        /// Объект для синхронизации loading
        /// </summary>
        private static readonly object _sync = new object();

        /// <summary>
        /// Имя файла нативной библиотеки SQLite
        /// </summary>
        private const string SQLITE_DLL_NAME = "e_sqlite3.dll";

        /// <summary>
        /// Была ли загружена нативная библиотека: True - была; False - не была
        /// </summary>
        private static bool _isLoaded;

        /// <summary>
        /// Загрузка динамических библиотек
        /// </summary>
        /// <param name="lpFileName">имя загружаемой библиотеки</param>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Добавление каталога в перечень путей, которые используются при поиске DLL
        /// </summary>
        /// <param name="lpPathName">каталог</param>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Загрузка нативной библиотеки SQLite
        /// </summary>
        /// <param name="baseDirectory">Базовый каталог для загрузки нативной библиотеки</param>
        public static void LoadNativeLibrary(string baseDirectory)
        {
            // Проверка входных параметров
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                // Null, empty and whitespace-only paths all fail here, before the cached flag is
                // checked, so a bad argument throws even after a successful load.
                throw new ArgumentNullException(nameof(baseDirectory));
            }

            // Проверка существования базового каталога
            if (!Directory.Exists(baseDirectory))
            {
                throw new DirectoryNotFoundException($"Base directory '{baseDirectory}' does not exist.");
            }

            // Проверка, была ли библиотека уже загружена
            if (_isLoaded)
            {
                // Unlocked fast path; once the flag is set, later calls return without taking the
                // lock.
                return;
            }

            // Синхронизация процесса загрузки, чтобы избежать повторной инициализации в многопоточной среде
            lock (_sync)
            {
                // Двойная проверка состояния загрузки внутри блокировки
                if (_isLoaded)
                {
                    // Another thread may have finished loading while this one waited on the lock,
                    // so the flag is checked again.
                    return;
                }

                // Формирование имени каталога в зависимости от разрядности процесса (x64 или x86)
                string architecture = IntPtr.Size == 8 ? "win-x64" : "win-x86";
                // The folder follows the pointer size of the current process: 8 bytes gives
                // runtimes\win-x64\native\e_sqlite3.dll, anything else gives the win-x86 folder.
                string pathToNativeDll = Path.Combine(
                    baseDirectory,
                    "runtimes",
                    architecture,
                    "native",
                    SQLITE_DLL_NAME);

                // Проверка существования файла библиотеки
                if (!File.Exists(pathToNativeDll))
                {
                    throw new FileNotFoundException(
                        $"Native SQLite library not found at '{pathToNativeDll}'.",
                        pathToNativeDll);
                }

                // Получение полного пути до каталога с библиотекой
                string dllDirectory = Path.GetDirectoryName(pathToNativeDll);
                // The result of SetDllDirectory is ignored; only a LoadLibrary failure stops the
                // load.
                if (!string.IsNullOrEmpty(dllDirectory))
                {
                    // Добавление пути к библиотеке в системный поиск
                    SetDllDirectory(dllDirectory);
                }

                // Загрузка библиотеки
                if (LoadLibrary(pathToNativeDll) == IntPtr.Zero)
                {
                    // The error code must be read right after the failed call, before any other
                    // native call can overwrite it.
                    int errorCode = Marshal.GetLastWin32Error();
                    throw new Win32Exception(errorCode, $"Failed to load native library from '{pathToNativeDll}'. ErrorCode: {errorCode}");
                }

                // Установка флага успешной загрузки
                _isLoaded = true;
            }
        }
    }
}
