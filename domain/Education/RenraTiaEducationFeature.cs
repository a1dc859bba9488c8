/*
 * Switch of the education module: its import scene, exports and scheduled jobs run only while it
 * is on.
 */
namespace RenraTia.Education;

public static class RenraTiaEducationFeature
{
    public static bool Enabled { get; set; } = true;
}
