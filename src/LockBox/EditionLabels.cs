/*
 * Localizes an edition's name; every edition other than Pro shows as the free one.
 */
using LockBox.Licensing;

namespace LockBox;

public static class EditionLabels
{
    public static string EditionName(LicenseEdition edition) =>
        Localizer.Translate(edition == LicenseEdition.Pro ? "EditionPro" : "EditionFree");
}
