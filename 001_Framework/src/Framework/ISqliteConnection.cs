namespace Framework
{
    /// <summary>
    /// Conexao do banco local usada pelo SQLite. (Connection behind the SQLite wrapper.)
    /// </summary>
    public interface ISqliteConnection
    {
        void Open();

        void Close();

        ISqliteDataReader ExecuteReader(string sql);
    }
}
