namespace Framework
{
    /// <summary>
    /// Receives the packages a connection has read, on the thread that runs its Update.
    /// </summary>
    public interface INetReceiver
    {
        void OnReceive(int id, short sequence, byte[] buffer, int size);

        void OnReceive(INetPackage package);
    }
}
