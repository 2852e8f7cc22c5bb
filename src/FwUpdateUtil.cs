/*
 * Drives one firmware update through FwUpdateService and reduces the outcome to a success flag
 * plus a FirmwareFlashStatus. It also defines the status and check-result enums.
 */
namespace IXVEVO.Hinch.Host.FwUpdate
{
    using System;
    using System.Diagnostics.Tracing;
    using IXVEVO.Displays.Log;
    using System.ComponentModel;

    public class FwUpdateUtil
    {
        private readonly ILogger logger;
        private readonly string serverFwNwPath;
        private readonly string packageVersion;
        private FwUpdateService fwUpdateService;

        public FwUpdateUtil(ILogger logInstance, string pkgVersion, string serverUrl)
        {
            this.logger = logInstance;
            this.packageVersion = pkgVersion;
            this.serverFwNwPath = serverUrl;
        }

        /// <summary>
        /// Each call builds a fresh service. Any check result other than UpdateFound, an invalid
        /// recipe included, is reported as FirmwareFileNotFound. A copy or extract failure becomes
        /// FirmwareFileCopyError. After that, the first module status other than success is
        /// returned, so an empty module list counts as success.
        /// </summary>
        public Tuple<bool, FirmwareFlashStatus> DoFirmwareUpdate()
        {
            try
            {
                this.fwUpdateService = new FwUpdateService(this.logger, this.packageVersion, this.serverFwNwPath);
                if (this.fwUpdateService.CheckRecipeXml() != FirmwareUpdateError.UpdateFound)
                {
                    return Tuple.Create(false, FirmwareFlashStatus.FirmwareFileNotFound);
                }

                if (this.fwUpdateService.DirectoryCopy() == false)
                {
                    return Tuple.Create(false, FirmwareFlashStatus.FirmwareFileCopyError);
                }

                var fwResult = this.fwUpdateService.ValidateAndExecuteFwModules();
                // Every module has already run by this point, so stopping at the first failure
                // here only chooses which status is returned.
                foreach (var result in fwResult)
                {
                    this.logger.WriteLog(EventLevel.Informational, $"FW update result : {result}");
                    if (result != FirmwareFlashStatus.FwupdateSuccess)
                    {
                        this.logger.WriteLog(EventLevel.Error, "Failed to flash f/w");
                        return Tuple.Create(false, result);
                    }
                }

                this.logger.WriteLog(EventLevel.Informational, "f/w flashed");
                return Tuple.Create(true, FirmwareFlashStatus.FwupdateSuccess);
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
                this.logger.WriteLog(EventLevel.Error, "Failed to flash f/w");
                return Tuple.Create(false, FirmwareFlashStatus.FwupdateFailed);
            }
            finally
            {
                // Runs on every return path, early ones included, so the temp subfolder is removed
                // whether or not flashing happened.
                this.fwUpdateService.ClearTempFolder();
            }
        }
    }

    /// <summary>
    /// These values double as flasher exit codes. ExecuteCommand casts a process exit code straight
    /// to this type, so 0 means success and an unlisted code passes through as a bare number.
    /// </summary>
    public enum FirmwareFlashStatus
    {
        [Description("Fimware update Success")]
        FwupdateSuccess = 0,
        [Description("Fimware update Failed")]
        FwupdateFailed = -1,
        [Description("Fimware update Not Supported")]
        FwupdateNotSupported = -2,
        [Description("Firmware write Protected")]
        FirmwareWriteProtected = -3,
        [Description("Firmware binary is Corrupted")]
        FirmwareBinaryCorrupt = -4,
        [Description("Firmware invalid arguments")]
        InvalidArguments = -5,
        [Description("Firmware file not found")]
        FirmwareFileNotFound = -6,
        [Description("Firmware file copy failed")]
        FirmwareFileCopyError = -7,
    }

    public enum FirmwareUpdateError
    {
        ConnectionFailed = -5,
        RecipeInvalid = -4,
        UpdateNotFound = -3,
        DownloadFailed = -2,
        DownloadSuccess = 1,
        UpdateFound = 0
    }
}
