/*
 * Holds the database, operation queue and logger that derived services share; all three are set
 * once by the protected constructor and are visible only to subclasses in this assembly.
 */
using LiteDB;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase;

/// <summary>
/// Базовый класс для добавления\удаления данных в коллекцию
/// </summary>
public abstract class InfoService
{
    protected InfoService(LiteDatabase liteDatabase, DBOperationsQueue dbOperationsQueue, ILog logger)
    {
        LiteDatabase = liteDatabase;
        Logger = logger;
        DBOperationsQueue = dbOperationsQueue;
    }
    
    private protected readonly ILog Logger;
    private protected readonly LiteDatabase LiteDatabase;
    /// <summary>
    /// The queue is passed in, not created here, so services built with the same instance share it.
    /// </summary>
    private protected readonly DBOperationsQueue DBOperationsQueue;
}
