namespace ValteVik.EMC.Modeling
{
    /// <summary>
    ///     Преставления результата работы командны - статус выполнения и результат выполнения.
    /// </summary>
    /// <typeparam name="TResult">Тип результат выполнения</typeparam>
    public interface IResult<TResult>
    {
        /// <summary>
        /// Сообщение о статусе выполнения
        /// </summary>
        UMKBCoreAPI.Models.Api.Responses.Alert Alert { get; }
        /// <summary>
        /// результат
        /// </summary>
        TResult Result { get; }
    }
}
