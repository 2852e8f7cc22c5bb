// Stand-in for the maker's signature library, which is not here. It hands the Authenticode check
// on to Mono.Security's verifier.
namespace IXVEVO.Displays.DigitalSignature
{
    using System.Diagnostics.Tracing;
    using IXVEVO.Displays.Log;
    using Mono.Security.Authenticode;

    public class DigitalSignatureChecker
    {
        private readonly ILogger logger;

        public DigitalSignatureChecker(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// IsTrusted only checks the signer's chain and dates, so Reason must also be 0: the file's
        /// bytes still match its signed hash.
        /// </summary>
        public bool CheckSignature(string filePath)
        {
            var deformatter = new AuthenticodeDeformatter(filePath);
            if (deformatter.IsTrusted() && deformatter.Reason == 0)
            {
                return true;
            }

            this.logger?.WriteLog(EventLevel.Error, "Signature check failed for " + filePath + ", reason " + deformatter.Reason);
            return false;
        }
    }
}
