/*
 * Empty view model: a parameterless type with no state or behavior.
 */
namespace BridaRix
{
    public class SobreViewModel
    {
        public SobreViewModel()
        {
        }
    }
}
