/*
 * Declares an empty view model class with no members or behavior.
 */
namespace SoltaLor.ViewModels
{
    public class SobreViewModel
    {
    }
}
