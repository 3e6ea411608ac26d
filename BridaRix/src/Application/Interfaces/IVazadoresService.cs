/*
 * Declares a document check and a drawing call sized by a diameter in millimetres.
 */
namespace BridaRix.Application.Interfaces
{
    public interface IVazadoresService
    {
        bool HasDoc();
        void DesenharVazador(double diametroMm);
    }
}
