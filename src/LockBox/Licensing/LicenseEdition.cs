/*
 * The license editions the app tells apart: free and Pro.
 */
namespace LockBox.Licensing;

public enum LicenseEdition
{
    Free,
    Pro
}
