/*
 * Declares writing a quote PDF to a full path, returning a bool.
 */
using SoltaLor.Models;

namespace SoltaLor.Services.Interfaces
{
    public interface IPdfOrcamentoService
    {
        bool GerarPdfOrcamento(string caminhoCompleto, ClienteModel cliente, ResumoOrcamentoModel resumo);
    }
}
