namespace Talvotia.Core.Updates;

/// <summary>
/// An update offered by IUpdateService; the program that hosts this library fills it.
/// </summary>
public sealed class UpdateInfo
{
}
