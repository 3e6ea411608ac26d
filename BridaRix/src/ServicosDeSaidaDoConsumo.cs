/*
 * Holds settable service references and folder settings in one object, and reports whether the
 * three required services are present.
 */
using BridaRix.Application;
using BridaRix.Application.Interfaces;

namespace BridaRix
{
    public class ServicosDeSaidaDoConsumo
    {
        public IProjetosService Projetos { get; set; }
        public IExportacaoService Exportacao { get; set; }
        public IFiltrosDeExportacaoService Filtros { get; set; }
        public PastasDaProducao Producao { get; set; }
        public string PastaDoSistema { get; set; }
        public IDocumentosDoCorelService Documentos { get; set; }

        /// <summary>
        /// Producao, PastaDoSistema and Documentos are not checked, so this can be true while they
        /// are still null.
        /// </summary>
        public bool Completo => Projetos != null && 
            Exportacao != null &&
            Filtros != null;
    }
}
