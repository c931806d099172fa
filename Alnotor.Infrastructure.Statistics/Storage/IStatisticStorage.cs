using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Where event data is kept until it is sent.
    /// </summary>
    public interface IStatisticStorage
    {
        bool Open(bool immediately);

        void Store(IEnumerable<IData> list);

        void Close();

        void StoreLocalVar(string fieldName, string obj, bool replace);

        string GetLocalVar(string fieldName);

        Stream GetStreamToSend();
    }
}
