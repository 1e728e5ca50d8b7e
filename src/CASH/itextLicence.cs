namespace CASH
{
    /// <summary>
    /// The iText licence XML in base64. No licence key is issued to this build, so it holds none and
    /// LoadLicenseFile refuses it.
    /// </summary>
    public static class itextLicence
    {
        public static string xmlFile = "";
    }
}
