using MongoDB.Driver;
using System.Collections.Generic;

namespace ValteVik.EMC.Interfaces
{
    /// <summary>
    /// Where the documents of type T are kept.
    /// </summary>
    public interface IMongoSettings<T>
    {
        string ConnectionString { get; }
        string DataBase { get; }
        string Collection { get; }
    }

    /// <summary>
    /// The indexes of a collection of T.
    /// </summary>
    public interface IIndexCreator<T>
    {
        List<CreateIndexModel<T>> Create();
    }
}
