/*
 * Declares a document check and a drawing call that takes no arguments.
 */
namespace BridaRix.Application.Interfaces
{
    public interface IPinoMolaService
    {
        bool HasDoc();
        void DesenharPinoMola();
    }
}
