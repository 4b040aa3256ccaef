namespace Framework
{
    /// <summary>
    /// Objects kept by ObjectPool&lt;T&gt; that want to hear when they are made and when they go back.
    /// </summary>
    public interface IPoolObject
    {
        void OnAlloc();

        /// <summary>
        /// False keeps the object out of the pool.
        /// </summary>
        bool OnRecycle();
    }
}
