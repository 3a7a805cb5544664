namespace AppEngine.Enums;

/// <summary>
/// The environment the application runs in; SQLServerSettings.Environment names one member.
/// </summary>
public enum Environment
{
    Development,
    Testing,
    Staging,
    Production
}
