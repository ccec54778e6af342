namespace ZenbeRix
{
  // setting some constants in a publicly accessible location
  public class VersionInfo
  {
    // Build system will copy a version string to the 
    // four-part productVersion variable during release build.
    public const string s_version = "1.4.1.38";
    /// <summary>
    /// These are const, so referencing assemblies copy the values in and must be rebuilt after a
    /// change.
    /// </summary>
    public const string s_companyName = "Contoso Labs";
    public const string s_legalCopyright = "© Contoso Labs.  All rights reserved.";
    public const string s_productName = "TimeTraveler";
    public const string s_timeTravelerTrademark = "TimeTraveler is a trademark of Contoso Labs";
  }
}
