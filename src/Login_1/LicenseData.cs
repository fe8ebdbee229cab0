namespace DigitalWM.Login_1
{
    /// <summary>
    /// A licence file: the licence and its signature (Base64), as LicenseVerifier reads them.
    /// </summary>
    public class LicenseData
    {
        public License License { get; set; }
        public string Key { get; set; }
    }
}
