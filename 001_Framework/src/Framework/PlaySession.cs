namespace Framework
{
    /// <summary>
    /// Dados do login do Play.
    /// </summary>
    public sealed class PlaySession
    {
        public string sign;
        public string loginName;
        public long time;
        public string uid;
        public string roleId;

        /// <summary>Todos os campos presentes e roleId diferente de "0".</summary>
        public bool Valid {
            get {
                // time must also be above 0, and an empty string counts as missing, the same as
                // null.
                return !string.IsNullOrEmpty (sign) && !string.IsNullOrEmpty (loginName)
                    && time > 0 && !string.IsNullOrEmpty (uid)
                    && !string.IsNullOrEmpty (roleId) && roleId != "0";
            }
        }
    }
}
