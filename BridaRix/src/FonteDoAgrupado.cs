using BridaRix;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaRix
{
    // Uma fonte do encaixe agrupado: as peças que vêm de um desenho e o
    // caminho do desenho de cada peça.
    public class FonteDoAgrupado
    {
        public string Nome { get; set; }

        public List<PecaDoDesenho> Pecas { get; } = new List<PecaDoDesenho>();

        /// <summary>A geometria de cada peça, pelo nome (os mestres do encaixe).</summary>
        public Dictionary<string, BrineZo.Domain.PecaParaEncaixe> Mestres { get; } = new Dictionary<string, BrineZo.Domain.PecaParaEncaixe>(StringComparer.OrdinalIgnoreCase);

        // Qual modelo e qual agrupamento de numeração valem para cada item.
        public Func<ItemDoMapa, string> ModeloDe { get; set; }
        public Func<ItemDoMapa, AgrupamentoDeNumeracao> AgrupamentoDe { get; set; }

        public string Descricao { get; set; }
        public List<string> Avisos { get; } = new List<string>();

        /// <summary>
        /// Piece names are matched ignoring case, the same rule used for grouping and for the
        /// result.
        /// </summary>
        internal Dictionary<string, string> DesenhoDaPeca { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal IDocumentosDoCorelService Documentos { get; set; }
        internal IEncaixeNoCorelService Extracao { get; set; }

        // Agrupa as peças pelo desenho de origem, abre cada desenho e lê a
        // geometria das peças dele; no fim reativa o documento que estava ativo.
        public Dictionary<string, GeometriaDaPeca> LerGeometria(
            IEnumerable<string> nomes,
            Func<IList<Corel.Interop.VGCore.Shape>, IList<ItemDeExportacao>> classificar,
            double toleranciaMm, List<string> avisos, RegistroDeDiagnostico registro)
        {
            var resultado = new Dictionary<string, GeometriaDaPeca>(StringComparer.OrdinalIgnoreCase);
            var grupos = (nomes ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrEmpty(n))
                .GroupBy(n => DesenhoDaPeca.TryGetValue(n, out var d) ? d : "",
                         StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Captured before any drawing is opened so the finally block can restore it even if a
            // read fails.
            var original = EncaixeAgrupado.CaminhoDoAtivo(Documentos);
            try
            {
                foreach (var grupo in grupos)
                {
                    if (grupo.Key.Length == 0)
                    {
                        avisos?.Add("Peças sem desenho conhecido (não lidas): "
                            + string.Join(", ", grupo.Take(10)));
                        continue;
                    }
                    registro?.Linha($"agrupado: lendo {grupo.Count()} peça(s) de {Path.GetFileName(grupo.Key)}");
                    Documentos.AbrirDocumento(grupo.Key);
                    foreach (var par in Extracao.LerGeometriaParaCorte(grupo.ToList(), classificar, toleranciaMm, avisos, registro))
                        resultado[par.Key] = par.Value;
                }
            }
            finally
            {
                // Runs even after an exception, so the user returns to the document that was
                // active before.
                EncaixeAgrupado.Reativar(Documentos, original);
            }
            return resultado;
        }
    }
}
