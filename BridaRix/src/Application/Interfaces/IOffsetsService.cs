/*
 * Declares a document check, a colour choice under a parent window handle, and a two-set offset
 * drawing call.
 */
namespace BridaRix.Application.Interfaces
{
    public interface IOffsetsService
    {
        bool HasDoc();
        string EscolherCor(int parentWindowHandle);
        void DesenharOffset(double distancia1, double raio1, double toler1, double distancia2, double raio2, double toler2, string cor1, string cor2);
    }
}
