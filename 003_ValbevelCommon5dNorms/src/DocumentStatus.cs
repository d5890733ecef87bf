namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// Состояние документа 5D
    /// </summary>
    public enum DocumentStatus
    {
        /// <summary>Выгружен из проекта, норм ещё не назначено</summary>
        New,

        /// <summary>Выходной документ сметчика, с назначенными нормами</summary>
        Output
    }
}
