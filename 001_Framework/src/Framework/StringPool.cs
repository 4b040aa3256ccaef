using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// Gives each distinct string a stable id for the process, so names can be compared and
    /// looked up as ints. Ids count from 0 in order of first Add; null has id -1.
    /// </summary>
    public static class StringPool
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Strings = new List<string>();

        public static int Add(string str)
        {
            // Bone names can be missing (null), and those must find nothing rather than throw.
            if (str == null)
                return -1;
            int id;
            if (!s_Ids.TryGetValue(str, out id))
            {
                id = s_Strings.Count;
                s_Strings.Add(str);
                s_Ids.Add(str, id);
            }
            return id;
        }

        public static string Get(int id)
        {
            return s_Strings[id];
        }
    }
}
