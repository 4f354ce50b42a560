namespace BRAREREN.MatchPoint.Common
{
    /// <summary>
    /// The app registration certificate: a thumbprint in the certificate store, or a PFX file with
    /// its password.
    /// </summary>
    public class Certificate
    {
        public string ThumbPrint { get; set; }
        public string Path { get; set; }
        public string Password { get; set; }
    }
}
