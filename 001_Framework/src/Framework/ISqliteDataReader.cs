using System;

namespace Framework
{
    /// <summary>
    /// Linhas do resultado de um comando. (Rows of a statement's result.)
    /// </summary>
    public interface ISqliteDataReader : IDisposable
    {
        int FieldCount { get; }

        bool Read();

        object GetValue(int i);

        string GetString(int i);

        void Close();
    }
}
