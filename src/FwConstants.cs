/*
 * Fixed names for the recipe file, firmware archive and temp subfolder.
 */
namespace IXVEVO.Hinch.Host.FwUpdate
{
    public class FwConstants
    {
        public const string FirmwareZipFile = "FW.zip";
        public const string RecipeFile = "recipe.xml";
        public const string HpDisplayServiceFolderName = "HPDS";
    }
}
