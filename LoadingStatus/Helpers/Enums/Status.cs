using LoadingStatus.Helpers.Enums.Attributes;

namespace LoadingStatus.Helpers.Enums
{
    /// <summary>
    /// State of one loading step. Callers name some states in more than one way; those names are
    /// one value, so that the code that sets a state and the code that tests it agree.
    /// </summary>
    public enum Status
    {
        [StatusValue("Ожидание", "#9E9E9E")]
        Default = 0,

        [StatusValue("Загрузка", "#FFC107")]
        Waiting = 1,
        [StatusValue("Загрузка", "#FFC107")]
        Wait = Waiting,

        [StatusValue("Успешно", "#4CAF50")]
        Success = 2,
        [StatusValue("Успешно", "#4CAF50")]
        Ok = Success,
        [StatusValue("Успешно", "#4CAF50")]
        Loaded = Success,

        [StatusValue("Предупреждение", "#FF9800")]
        Warning = 3,
        [StatusValue("Предупреждение", "#FF9800")]
        SuccessWithWarnings = Warning,
        [StatusValue("Предупреждение", "#FF9800")]
        Show = Warning,

        [StatusValue("Ошибка", "#F44336")]
        Error = 4,

        [StatusValue("Пропущено", "#4CAF50")]
        Skipped = 5,

        [StatusValue("Отменено", "#9E9E9E")]
        Canceled = 6
    }
}
