/*
 * Supported cloud providers; Aws is zero, so it is the default.
 */
namespace TeldaNor.Core.Enums;

public enum CloudProvider
{
    Aws = 0,
    Oci = 1,
    Gcp = 2,
    Azure = 3
}
