using System.Threading;

namespace Framework
{
    /// <summary>
    /// The count starts at zero, so the first WaitResource blocks until something is produced.
    /// </summary>
    internal class NetSemaphore
    {
        private int mResource;
        private object mResourceObj = new object();

        public void WaitResource()
        {
            WaitResource(1);
        }

        public void WaitResource(int count)
        {
            lock (mResourceObj)
            {
                // Re-checked in a loop: PulseAll wakes every waiter, which may find the resources
                // already taken or too few for its count.
                while (mResource < count)
                {
                    //没有资源就挂起线程
                    Monitor.Wait(mResourceObj);
                }
                mResource -= count;
            }
        }

        public void ProduceResrouce()
        {
            ProduceResrouce(1);
        }

        public void ProduceResrouce(int count)
        {
            lock (mResourceObj)
            {
                mResource += count;
                // Wakes every waiting thread, since one produce may add units for several.
                Monitor.PulseAll(mResourceObj);//提示其它线程已经有资源了，可以唤醒那些线程了
            }
        }
    }
}
