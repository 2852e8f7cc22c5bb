/*
 * Turns recipe XML into Recipe and Module objects and decides whether its PackageVersion is newer
 * than the display's, then runs each module's flasher. For every module it first confirms that the
 * version folder, module folder and executable stay under the temp package folder. It then
 * requires every .exe and .dll in the module's folder tree to pass a signature check. Finally it
 * starts the executable elevated, waits for it, and reads the exit code as a FirmwareFlashStatus.
 * Errors at any step are logged and become false or FwupdateFailed.
 */
namespace IXVEVO.Hinch.Host.FwUpdate
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.Tracing;
    using System.IO;
    using System.Collections.Generic;
    using IXVEVO.Displays.DigitalSignature;
    using IXVEVO.Displays.Log;
    using IXVEVO.Displays.Utilities;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Holds one parsed recipe. ParseRecipeXmlFromString must succeed before either CheckFwVersion
    /// overload is used, since both read the parsed recipe.
    /// </summary>
    public class RecipeLoader
    {
        private Recipe recipe;
        /// <summary>
        /// Consumed by the single Deserialize call in ParseRecipeXmlFromString.
        /// </summary>
        private readonly StringReader recipeFile;
        private readonly ILogger logger = null;

        public RecipeLoader(ILogger logger, StringReader recipeStream)
        {
            this.logger = logger;
            this.recipeFile = recipeStream;
        }

        internal bool ParseRecipeXmlFromString()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(Recipe));
                // XML that does not fit the Recipe and Module mappings below throws; this is
                // logged and returns false.
                this.recipe = (Recipe)serializer.Deserialize(this.recipeFile);
                return true;
            }
            catch (Exception ex)
            {
                this.logger?.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Both strings must parse as System.Version with two to four numeric parts, so "2.1" works
        /// but "v2.1" or an empty string throws and gives false. Parts compare as numbers, so
        /// "1.10" is newer than "1.9". Only a strictly newer recipe returns true; equal or older
        /// versions are only logged.
        /// </summary>
        private bool CheckFwVersion(string recipeVersion, string displayPackageVersion)
        {
            this.logger.WriteLog(EventLevel.Informational, "recipeVersion " + recipeVersion + " displayPackageVersion" + displayPackageVersion);
            try
            {
                var newFwVersion = new Version(recipeVersion);
                var currentFwVersion = new Version(displayPackageVersion);

                var comparisonResult = newFwVersion.CompareTo(currentFwVersion);
                if (comparisonResult > 0)
                {
                    this.logger.WriteLog(EventLevel.Informational, "recipePackageVersion is greater");
                    return true;
                }
                else if (comparisonResult < 0)
                {
                    this.logger.WriteLog(EventLevel.Informational, "displayPackageVersion is greater");
                }
                else
                {
                    this.logger.WriteLog(EventLevel.Informational, "versions are equal");
                }
            }
            catch (InvalidCastException parseException)
            {
                this.logger.LogException(parseException);
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
            }


            return false;
        }

        /// <summary>
        /// The returned flag means the module list was read and the private overload finds the
        /// recipe's PackageVersion newer than the display's. A recipe with no Module elements
        /// leaves Module null, AddRange throws, and the flag stays false. The second tuple item is
        /// the recipe's PackageVersion, whatever it is.
        /// </summary>
        internal Tuple<bool, string> CheckFwVersion(string currentdisplayPackageVersion, out List<Module> recipeModuleCollection)
        {
            var checkNewPackage = false;
            recipeModuleCollection = new List<Module>();
            try
            {
               recipeModuleCollection.AddRange(this.recipe.Module);
               checkNewPackage = this.CheckFwVersion(this.recipe.PackageVersion, currentdisplayPackageVersion);
            }
            catch (Exception ex)
            {
                this.logger?.LogException(ex);
            }

            return Tuple.Create(checkNewPackage, this.recipe.PackageVersion);
        }

        /// <summary>
        /// Modules run in list order. ToList forces every one to be validated and run before
        /// returning, so a failed module does not stop the ones after it. Each result matches its
        /// module by index.
        /// </summary>
        public List<FirmwareFlashStatus> ValidateAndExecute(string recipePackageVersion, List<Module> recipeModuleCollection)
        {
            return recipeModuleCollection.Select(
                    recipeModule =>
                       this.ValidateExecuteModule(recipePackageVersion, recipeModule)).ToList();
        }

        /// <summary>
        /// Joins the folder and executable through StringOperator.CreatePath. A null or empty
        /// result is thrown into the catch below and gives FwupdateFailed.
        /// </summary>
        private FirmwareFlashStatus ExecuteCommand(string directoryPath, string exeName, string arguments)
        {
            var exitCode = FirmwareFlashStatus.FwupdateFailed;

            try
            {
                var fullpath = StringOperator.CreatePath(new[] { directoryPath, exeName });

                if (string.IsNullOrEmpty(fullpath))
                {
                    this.logger?.WriteLog(EventLevel.Error, "Error in path");
                    throw new Exception();
                }


                var startinfo = new ProcessStartInfo(fullpath, arguments);

                this.logger?.WriteLog(EventLevel.Informational, "Process running path" + directoryPath);
                startinfo.CreateNoWindow = false;
                // Shell execution is needed for the "runas" verb, which asks Windows to start the
                // flasher elevated. A refused prompt makes Process.Start throw, which ends as
                // FwupdateFailed.
                startinfo.UseShellExecute = true;
                startinfo.Verb = "runas";

                var process = Process.Start(startinfo);

                // When no process object is returned, the status stays FwupdateFailed.
                if (process != null)
                {
                    process.WaitForExit();

                    // The cast is unchecked, so the flasher's exit codes must follow
                    // FirmwareFlashStatus.
                    exitCode = (FirmwareFlashStatus)process.ExitCode;
                    process.Close();
                }

                this.logger?.WriteLog(EventLevel.Informational, "ExitCode: " + exitCode + "ExecuteCommand");

                if (exitCode == FirmwareFlashStatus.FwupdateSuccess)
                {
                    return exitCode;
                }
                else
                {
                    this.logger?.WriteLog(EventLevel.Error, "F/W flashing failed!");
                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                this.logger?.LogException(ex);

                this.logger?.WriteLog(EventLevel.Error, "F/W flashing failed!");
            }

            return exitCode;
        }

        /// <summary>
        /// Walks the folder and all its subfolders, checking every .exe and then every .dll. The
        /// first failing file, or any exception, gives false. A folder with no such files passes.
        /// </summary>
        private bool CheckSign(string path)
        {
            if (this.logger != null)
                this.logger.WriteLog(EventLevel.Informational, "Checking FW signature.");

            try
            {
                var digitalSigInstance = new DigitalSignatureChecker(this.logger);

                foreach (var filePath in Directory.EnumerateFiles(path, "*.exe", SearchOption.AllDirectories))
                {
                    if (digitalSigInstance.CheckSignature(filePath) == false)
                    {
                        return false;
                    }
                }

                foreach (var filePath in Directory.EnumerateFiles(path, "*.dll", SearchOption.AllDirectories))
                {
                    if (digitalSigInstance.CheckSignature(filePath) == false)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.logger?.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Builds the path from temp HPDS, then the version, then the module Folder. Example:
        /// version 2.1 with Folder "Scaler" and Executable "flash.exe" gives
        /// temp\HPDS\2.1\Scaler\flash.exe. Every failure returns FwupdateFailed; otherwise the
        /// flasher's own status comes back.
        /// </summary>
        private FirmwareFlashStatus ValidateExecuteModule(string recipePackageVersion, Module recipeModule)
        {
            var exitCode = FirmwareFlashStatus.FwupdateFailed;
            try
            {
                var directoryPath = Path.Combine(Path.GetTempPath(), FwConstants.HpDisplayServiceFolderName, recipePackageVersion);

                var modulePath = directoryPath + "\\" + recipeModule.Folder;
                var baseFolder = Path.Combine(Path.GetTempPath(), FwConstants.HpDisplayServiceFolderName);
                // A Folder or Executable containing "..", or an absolute Executable (which
                // Path.Combine returns unchanged), fails unless it still resolves inside. An empty
                // Folder passes, because the module path then equals the version folder.
                if (!IsWithinFolder(baseFolder, directoryPath) ||
                    !IsWithinFolder(directoryPath, modulePath) ||
                    !IsWithinFolder(modulePath, Path.Combine(modulePath, recipeModule.Executable)))
                {
                    this.logger?.WriteLog(EventLevel.Error, "Module path is outside the package folder.");
                    return exitCode;
                }

                // Signatures are checked over the whole module folder before anything runs, so one
                // bad .exe or .dll there blocks this module.
                if (this.CheckSign(modulePath) == false)
                {
                    this.logger?.WriteLog(EventLevel.Error, "Firmware signature validation failed!");
                    return exitCode;
                }

                this.logger?.WriteLog(EventLevel.Informational, "Firmware signature validation success.");
                
                string exePath = Path.Combine(directoryPath, recipeModule.Folder, recipeModule.Executable);
                // Arguments come first, then Firmware, each after a space; a missing element
                // contributes only its space.
                string arguments = " " + recipeModule.Arguments+ " " + recipeModule.Firmware;
                
                this.logger?.WriteLog(EventLevel.Informational, "Final command :" + exePath + arguments);
                // ExecuteCommand rebuilds this same path from modulePath and Executable. A missing
                // file is logged here and not run.
                if (File.Exists(exePath))
                {
                    return this.ExecuteCommand(modulePath, recipeModule.Executable, arguments);
                }

                this.logger?.WriteLog(EventLevel.Error, "Error in Validate Execute Module");
                return exitCode;
            }
            catch (Exception ex)
            {
                this.logger?.LogException(ex);
                return exitCode;
            }
        }

        /// <summary>
        /// Same resolution and trailing separator as in FwUpdateService, but with no length test,
        /// so the base folder itself counts as inside.
        /// </summary>
        private static bool IsWithinFolder(string basePath, string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var fullBase = Path.GetFullPath(basePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Maps one Module element. Folder is relative to the package version folder and Executable is
    /// relative to Folder. Arguments and Firmware are appended to the command line, and the Type
    /// attribute is read into Type.
    /// </summary>
    [XmlRoot(ElementName = "Module")]
    public class Module
    {
        [XmlElement(ElementName = "Folder")]
        public string Folder { get; set; }
        [XmlElement(ElementName = "Executable")]
        public string Executable { get; set; }

        [XmlElement(ElementName = "Firmware")]
        public string Firmware { get; set; }
        [XmlElement(ElementName = "Arguments")]
        public string Arguments { get; set; }
        [XmlAttribute(AttributeName = "Type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Root element. PackageVersion names the network and temp version subfolders and is compared
    /// as a System.Version. Each repeated Module element becomes one list entry, run in document
    /// order.
    /// </summary>
    [XmlRoot(ElementName = "Recipe")]
    public class Recipe
    {

        [XmlAttribute(AttributeName = "PackageVersion")]
        public string PackageVersion { get; set; }
        [XmlElement(ElementName = "Module")]
        public List<Module> Module { get; set; }
    }
}
