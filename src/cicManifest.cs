//
// Cica Manifest Data
//
namespace TesterCicada
{
    /// <summary>
    /// Holds the version and the file names of the software packages listed in the manifest.
    /// </summary>
    public class cicManifest
    {
        public string[] remote_update_files;      // The manifest for software packages.
        public string version;

        public cicManifest(){}
    }
}
