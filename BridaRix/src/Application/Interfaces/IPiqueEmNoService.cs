/*
 * Declares a document check and an insertion call sized by a height in millimetres.
 */
namespace BridaRix.Application.Interfaces
{
    public interface IPiqueEmNoService
    {
        bool HasDoc();
        void InserirPique(double alturaMm);
    }
}
