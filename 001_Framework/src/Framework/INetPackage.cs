namespace Framework
{
    /// <summary>
    /// One packet of the game protocol. body may be longer than bodyLength (a pooled buffer).
    /// </summary>
    public interface INetPackage
    {
        int id { get; set; }

        short sequence { get; set; }

        byte[] body { get; set; }

        int bodyLength { get; set; }

        void Reset();
    }

    public class NetPackage : INetPackage
    {
        public int id { get; set; }

        public short sequence { get; set; }

        public byte[] body { get; set; }

        public int bodyLength { get; set; }

        /// <summary>
        /// Drops the body without recycling it; the owner hands it back to BufferPool first.
        /// </summary>
        public void Reset()
        {
            id = 0;
            sequence = 0;
            body = null;
            bodyLength = 0;
        }
    }
}
