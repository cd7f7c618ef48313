/*
 * Names the built-in images, numbered in order from zero.
 */
namespace Bravitra.Utilities.Media
{
    public enum AVAILABLE_IMAGES
    {
        LoginDefaultHeroImage = 0,
        DEFAULT_COMPANY_LOGO,
    }
}
