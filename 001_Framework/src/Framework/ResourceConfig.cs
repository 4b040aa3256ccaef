/*
 * Holds the server field and constant names for the resource config file, version file, bundle
 * list file and bundles folder.
 */
namespace Framework
{
    public class ResourceConfig
    {
        public string server;

        public const string RESOURCE_CONFIG_FILE = "ResourceConfig.json";

        public const string VERSION_FILE = "Version.txt";

        public const string BUNDLES_FILE = "Bundles.txt";

        public const string BUNDLES_DIR = "Bundles";
    }
}
