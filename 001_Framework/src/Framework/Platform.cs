/*
 * Reports a fixed platform name, "Android".
 */
namespace Framework
{
    public static class Platform
    {
        public static string name
        {
            get {
                return "Android";
            }
        }
    }
}
