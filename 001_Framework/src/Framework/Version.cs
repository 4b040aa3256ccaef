/*
 * Holds the version file, bundle list and bundles folder names as instance fields.
 */
namespace Framework
{
    public class Version
    {
        public string VERSION_FILE = "Version.txt";

        public string BUNDLES_FILE = "Bundles.txt";

        public string BUNDLES_DIR = "Bundles";
    }
}
