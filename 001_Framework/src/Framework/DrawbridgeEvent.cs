/*
 * Holds a static IsEcptoma flag that SetDrawbridgeRotate sets to true.
 */
namespace Framework
{
    //吊桥事件
    public class DrawbridgeEvent
    {
        public static bool IsEcptoma = false;

        public static void SetDrawbridgeRotate()
        {
            IsEcptoma = true;
        }
    }
}
