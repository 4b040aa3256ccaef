namespace Framework
{
    public static class PathEx
    {
        // Remove as ultimas `count` partes do caminho; o separador antes delas fica.
        public static string RemoveBack(string path, int count = 1)
        {
            string result = path.TrimEnd('/', '\\');
            for (int i = 0; i < count; i++)
            {
                int index = result.LastIndexOfAny(new[] { '/', '\\' });
                if (index < 0) return "";
                result = i == count - 1 ? result.Substring(0, index + 1) : result.Substring(0, index);
            }
            return result;
        }
    }
}
