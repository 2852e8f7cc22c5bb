/*
 * Runs the file side of a firmware update. It finds the recipe in a network folder, copies it into
 * a temp subfolder, parses it through RecipeLoader and compares its package version with the
 * display's. It then copies the firmware archive from a network subfolder named after that version
 * and extracts it into a matching temp subfolder. CheckRecipeXml must return UpdateFound before
 * DirectoryCopy and ValidateAndExecuteFwModules run, because they read the folder, version, loader
 * and module list it leaves in the fields. Failures are logged and returned as false or an error
 * value rather than thrown.
 */
namespace IXVEVO.Hinch.Host.FwUpdate
{
    using System;
    using System.Diagnostics.Tracing;
    using System.IO;
    using System.IO.Compression;
    using System.Collections.Generic;
    using System.Linq;

    public class FwUpdateService
    {
        private readonly IXVEVO.Displays.Log.ILogger logger;
        private RecipeLoader recipeLoader;
        /// <summary>
        /// RecipeCopy sets this to the temp subfolder, and DirectoryCopy then extends it to that
        /// folder's package-version child, where the archive is copied and extracted.
        /// </summary>
        private string downloadFolderName;
        private string recipePath;
        private string fwZipFilePath;
        private List<Module> recipeFwModuleCollection;
        private readonly string displayPackageVersion;
        /// <summary>
        /// DirectoryCopy appends the package version to this, so afterwards it names the version
        /// folder rather than the recipe folder.
        /// </summary>
        private string fwNetworkPath;
        /// <summary>
        /// Set only when CheckRecipeXml finds an update; it names the version subfolder both on the
        /// network and in temp.
        /// </summary>
        private string recipeServerPackageVersion;

        public FwUpdateService(IXVEVO.Displays.Log.ILogger loggerInstance, string packageVersion, string displayFwNwPath)
        {
            this.logger = loggerInstance;
            this.fwNetworkPath = displayFwNwPath;
            this.displayPackageVersion = packageVersion;
        }

        /// <summary>
        /// Returns UpdateFound only when the recipe was copied, parsed and its module list read, and
        /// the recipe version is newer than the display's.
        /// </summary>
        internal FirmwareUpdateError CheckRecipeXml()
        {
            // Only checks that the network folder lists a file with exactly the recipe's name;
            // nothing is copied yet.
            if (!CheckRecipeExist())
            {
                this.logger.WriteLog(EventLevel.Informational, "Invalid Firmware folder,recipe not found");
                return FirmwareUpdateError.RecipeInvalid;
            }

            // A copy failure is reported as no update rather than as an invalid recipe.
            if (!RecipeCopy())
            {
                return FirmwareUpdateError.UpdateNotFound;
            }

            var recipeStream = GetRecipeFile(this.recipePath);
            if (recipeStream == null)
            {
                return FirmwareUpdateError.RecipeInvalid;
            }

            this.recipeLoader = new RecipeLoader(logger,recipeStream);
            if (recipeLoader.ParseRecipeXmlFromString() == true)
            {
                this.logger.WriteLog(EventLevel.Informational, "Successfully parsed recipe.xml");

                // The out list is filled from the parsed modules even when the version is not
                // newer, and it is what ValidateAndExecuteFwModules later runs.
                var latestFwStatus = this.recipeLoader.CheckFwVersion(this.displayPackageVersion, out this.recipeFwModuleCollection);
                if (latestFwStatus.Item1)
                {
                    this.recipeServerPackageVersion = latestFwStatus.Item2;
                    this.logger.WriteLog(EventLevel.Informational, "Latest FW update is available in ftp.");
                    return FirmwareUpdateError.UpdateFound;
                }

                this.logger.WriteLog(EventLevel.Informational, "No FW update available!");
                return FirmwareUpdateError.UpdateNotFound;
            }

            this.logger.WriteLog(EventLevel.Error, "Failed to parse recipe.xml");
            return FirmwareUpdateError.RecipeInvalid;
        }

        private bool RecipeCopy()
        {
            try
            {
                this.downloadFolderName = Path.Combine(Path.GetTempPath(), FwConstants.HpDisplayServiceFolderName);
                this.logger.WriteLog(EventLevel.Informational, "Download files into  :" + this.downloadFolderName);
                if (!Directory.Exists(this.downloadFolderName))
                {
                    Directory.CreateDirectory(this.downloadFolderName);
                }

                this.recipePath = Path.Combine(this.downloadFolderName, FwConstants.RecipeFile);
                this.logger.WriteLog(EventLevel.Informational, "Download recipe path:" + this.recipePath);

                // The pattern is the full file name, and EndsWith filters the matches again. Only
                // the first match is copied, with overwrite on, so a recipe left from an earlier
                // run is replaced.
                foreach (var filePath in Directory.GetFiles(this.fwNetworkPath, FwConstants.RecipeFile))
                {
                    if (filePath.EndsWith(FwConstants.RecipeFile))
                    {
                        File.Copy(filePath, this.recipePath, true);
                        break;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
                return false;
            }
        }


        /// <summary>
        /// Needs a prior UpdateFound from CheckRecipeXml, since it reads downloadFolderName and the
        /// package version. For version 2.1 it copies FW.zip from the network folder's 2.1
        /// subfolder into the temp HPDS\2.1 folder and extracts it there. Any error is logged and
        /// returns false.
        /// </summary>
        internal bool DirectoryCopy()
        {
            try
            {
                var baseFolder = this.downloadFolderName;
                this.downloadFolderName = Path.Combine(this.downloadFolderName, this.recipeServerPackageVersion);
                // The version comes from the recipe, so it must resolve strictly below the temp
                // subfolder. An empty version, or one such as "..\x", fails this check, and
                // nothing is copied.
                if (!IsWithinFolder(baseFolder, this.downloadFolderName))
                {
                    this.logger.WriteLog(EventLevel.Error, "Package version does not map to a folder inside " + baseFolder);
                    return false;
                }

                this.fwNetworkPath = this.fwNetworkPath + "\\" + this.recipeServerPackageVersion;
                this.fwZipFilePath = Path.Combine(this.downloadFolderName, FwConstants.FirmwareZipFile);
                this.logger.WriteLog(EventLevel.Informational, "DownloadFwModules from " + this.fwNetworkPath + " | to :" + this.fwZipFilePath);

                if (!Directory.Exists(this.downloadFolderName))
                {
                    Directory.CreateDirectory(this.downloadFolderName);
                }

                foreach (var filePath in Directory.GetFiles(fwNetworkPath, FwConstants.FirmwareZipFile))
                {
                    if (filePath.EndsWith(FwConstants.FirmwareZipFile))
                    {
                        File.Copy(filePath, this.fwZipFilePath, true);
                        break;
                    }
                }

                // This overload throws if a file with the same name already exists in the target,
                // and that exception returns false below.
                ZipFile.ExtractToDirectory(this.fwZipFilePath, this.downloadFolderName);
                return true;
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Resolves both paths and appends one separator, so that "HPDS2" is not taken as inside
        /// "HPDS". The path must also be strictly longer, so the base itself is rejected. Example:
        /// base C:\T\HPDS and path C:\T\HPDS\2.1 become C:\T\HPDS\ and C:\T\HPDS\2.1\, which
        /// passes. C:\T\HPDS\..\x resolves to C:\T\x\ and fails. Case is ignored.
        /// </summary>
        private static bool IsWithinFolder(string basePath, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var fullBase = Path.GetFullPath(basePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the path is non-empty, can be listed, and holds a file named
        /// exactly like the recipe in a case-sensitive comparison. A listing error is logged and
        /// gives false.
        /// </summary>
        private bool CheckRecipeExist()
        {
            this.logger.WriteLog(EventLevel.Informational, "Inside CheckRecipeExist:" + this.fwNetworkPath);
            try
            {
                if (!string.IsNullOrEmpty(this.fwNetworkPath))
                {
                    var recipeFilesList = Directory.GetFiles(this.fwNetworkPath);
                    if (recipeFilesList.Length > 0 && recipeFilesList.Select(Path.GetFileName).Any(fileName => !string.IsNullOrEmpty(fileName) && fileName.Equals(FwConstants.RecipeFile)))
                    {
                        this.logger.WriteLog(EventLevel.Informational, "recipe found");
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Recomputes the temp subfolder instead of using downloadFolderName, which DirectoryCopy
        /// may have pointed at a version child. The whole subfolder, recipe included, is deleted,
        /// and errors are logged and swallowed.
        /// </summary>
        internal void ClearTempFolder()
        {
            try
            {
                this.downloadFolderName = Path.Combine(Path.GetTempPath(), FwConstants.HpDisplayServiceFolderName);
                if (Directory.Exists(this.downloadFolderName))
                {
                    this.logger.WriteLog(EventLevel.Informational, "ClearTempFolder :" + this.downloadFolderName);
                    Directory.Delete(this.downloadFolderName, true);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
            }
        }

        /// <summary>
        /// Uses the loader and module list set by CheckRecipeXml; before that call recipeLoader is
        /// null.
        /// </summary>
        internal List<FirmwareFlashStatus> ValidateAndExecuteFwModules()
        {
            return recipeLoader.ValidateAndExecute(recipeServerPackageVersion, recipeFwModuleCollection);
        }

        /// <summary>
        /// Reads the whole file into memory for XmlSerializer. Any read error is logged and yields
        /// null, which CheckRecipeXml reports as RecipeInvalid.
        /// </summary>
        private StringReader GetRecipeFile(string recipeFilePath)
        {
            StringReader fileReader = null;

            try
            {
                fileReader = new StringReader(File.ReadAllText(recipeFilePath));
            }
            catch (Exception ex)
            {
                this.logger.WriteLog(EventLevel.Error, "GetRecipeFile with exception: " + ex.Message + ", inner exception: " + ex.InnerException?.Message);
            }

            return fileReader;
        }
    }
}
