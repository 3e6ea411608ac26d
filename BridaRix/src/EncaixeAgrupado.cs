/*
 * Finds the main drawing for each model in a grouped cutting map, lists the models whose drawing
 * cannot be found, and then opens each drawing to read its pieces and extract the masters that the
 * nesting uses. ConferirDesenhos runs first and fills the model-to-drawing dictionary that
 * Preparar consumes, calling LocalizarDesenho for each model. Preparar switches documents, so it
 * saves the active path with CaminhoDoAtivo and restores it in a finally block through Reativar.
 * The returned FonteDoAgrupado carries pieces, masters, warnings and two lookups that map a cut
 * item back to its drawing model and numbering group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using BrineZo;
using BrineZo.Domain;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    // O que o encaixe do agrupado usa: localizar e preparar os desenhos dos modelos
    // do agrupado antes de pedir ao Corel.
    public static class EncaixeAgrupado
    {
        // Desenho principal para um projeto: primeiro o que a regra do desenho
        // principal do diretório indicar; por fim, fixo <Modelo>.cdr e o único .cdr
        // da pasta de modelagem ou da pasta do projeto.
        public static string LocalizarDesenho(ProjetoEncontrado projeto, IProjetosService projetos, IDiretorioDeTrabalhoService diretorio)
        {
            // A missing project or projects service gives null straight away, with no search.
            if (projeto == null || projetos == null) return null;

            string pastaMod = null;
            // If the modeling folder cannot be obtained, the error is swallowed and pastaMod stays
            // null, so the fallback below only searches the project folder.
            try { pastaMod = projetos.ObterPastaDeModelagem(projeto.Pasta); } catch { }

            string regra = null;
            // A null directory service or a failing call leaves the rule null, and it is passed
            // that way to DesenhoPrincipal.Localizar.
            try { regra = diretorio != null
                  ? (diretorio.ObterConfiguracaoCompartilhada(out _)?.RegraDoDesenhoPrincipal)
                  : null; } catch { }
            string escolhido = DesenhoPrincipal.Localizar(projeto.Pasta, pastaMod, projeto.Projeto, projeto.Modelo, regra);
            if (escolhido != null) return escolhido;

            // The fallback searches the modeling folder before the project folder, and in each one
            // <Modelo>.cdr wins over a lone .cdr. For example, a folder holding A.cdr and B.cdr,
            // searched for model C, matches neither and the loop moves on.
            foreach (string pasta in new[] { pastaMod, projeto.Pasta })
            {
                if (string.IsNullOrWhiteSpace(pasta) || !System.IO.Directory.Exists(pasta)) continue;
                string fixo = System.IO.Path.Combine(pasta, projeto.Modelo + ".cdr");
                if (System.IO.File.Exists(fixo)) return fixo;

                var cdrs = System.IO.Directory.EnumerateFiles(pasta, "*.cdr", System.IO.SearchOption.TopDirectoryOnly).ToList();
                // Only exactly one .cdr counts as the drawing; two or more are treated as
                // ambiguous and the folder is skipped.
                if (cdrs.Count == 1) return cdrs[0];
            }
            return null;
        }

        internal static string CaminhoDoAtivo(IDocumentosDoCorelService documentos)
        {
            // Any exception or missing active document returns null, and Reativar then does
            // nothing.
            try { return documentos?.ObterDocumentoAtivo()?.Caminho; } catch { return null; }
        }

        internal static void Reativar(IDocumentosDoCorelService documentos, string caminho)
        {
            if (string.IsNullOrEmpty(caminho) || documentos == null) return;
            // Reopen errors are ignored so that restoring the previous document cannot hide the
            // result of the work before it.
            try { documentos.AbrirDocumento(caminho); } catch { }
        }

        // Confere, antes de encaixar, se dá para lá chegar o desenho de cada modelo.
        // Devolve a lista de pendências; a chave do dicionário de saída é o nome do modelo.
        public static List<string> ConferirDesenhos(MapaDeCorte agrupado, Func<string, ProjetoEncontrado> projetoDoModelo,
                                                        IProjetosService projetos, IDiretorioDeTrabalhoService diretorio,
                                                        out Dictionary<string, string> desenhoDoModelo)
        {
            var pendencias = new List<string>();
            desenhoDoModelo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Names are trimmed and compared ignoring case, so " A" and "a" are one model; a null
            // model becomes "". If agrupado is null, the sequence is empty and the loop never
            // runs.
            var modelos = (agrupado?.Origens ?? new List<OrigemDoAgrupado>())
                          .Select(o => (o.Modelo ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string modelo in modelos)
            {
                // Collects every map of this model so that each pending message names them.
                string mapas = string.Join(", ", (agrupado.Origens ?? new List<OrigemDoAgrupado>())
                                             .Where(o => string.Equals((o.Modelo ?? "").Trim(), modelo, StringComparison.OrdinalIgnoreCase))
                                             .Select(o => o.Mapa));
                // Maps without a model get a pending entry and no dictionary entry.
                if (modelo.Length == 0) { pendencias.Add($"Mapa(s) {mapas}: sem modelo (use \"Definir modelo...\")."); continue; }
                ProjetoEncontrado projeto = projetoDoModelo(modelo);
                if (projeto == null) { pendencias.Add($"Modelo \"{modelo}\" (mapa {mapas}): projeto não encontrado em Projetos."); continue; }

                string desenho = LocalizarDesenho(projeto, projetos, diretorio);
                if (desenho == null)
                { pendencias.Add($"Modelo \"{modelo}\": desenho principal não encontrado (Projetos → \"Desenho principal...\")."); continue; }
                // Only models whose drawing was found reach the dictionary, so an empty pending
                // list means every model has a drawing.
                desenhoDoModelo[modelo] = desenho;
            }
            return pendencias;
        }

        // Prepara as peças de cada modelo em seu desenho, sem mexer nas dos outros.
        public static FonteDoAgrupado Preparar(MapaDeCorte agrupado,
                                               Dictionary<string, string> desenhoDoModelo,
                                               IDocumentosDoCorelService documentos,
                                               IPecasDoDesenhoService pecasDoDesenho,
                                               IEncaixeNoCorelService corel)
        {
            var fonte = new FonteDoAgrupado { Documentos = documentos, Extracao = corel };
            // Keyed by map name, with null read as ""; if a map name repeats, the first origin is
            // kept.
            var origemDoMapa = (agrupado.Origens ?? new List<OrigemDoAgrupado>())
                               .GroupBy(o => o.Mapa ?? "").ToDictionary(g => g.Key, g => g.First());

            var modeloNoDesenho = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var descricoes = new List<string>();
            string ativoAntes = CaminhoDoAtivo(documentos);
            try
            {
                foreach (var kv in desenhoDoModelo)
                {
                    string modelo = kv.Key, desenho = kv.Value;
                    // Opening the drawing and clearing the selection first makes LerPecas read the
                    // pieces of this drawing.
                    documentos.AbrirDocumento(desenho);
                    documentos.LimparSelecao();
                    var pecasDoArquivo = pecasDoDesenho.LerPecas(out string _);
                    // Orders the drawing's models by piece count, largest first.
                    var modelosNoArquivo = pecasDoArquivo.GroupBy(p => p.Modelo ?? "", StringComparer.OrdinalIgnoreCase)
                                                         .OrderByDescending(g => g.Count())
                                                         .Select(g => g.Key).ToList();
                    // Prefers the model whose normalized name matches; otherwise it takes the most
                    // frequent one. For example, with 30 pieces of "X", 5 of "Y" and model "Z"
                    // matching neither, "X" is used and the warning below reports both.
                    string noDesenho = modelosNoArquivo.FirstOrDefault(m => SugestaoDeVinculo.Normalizar(m) == SugestaoDeVinculo.Normalizar(modelo))
                                    ?? modelosNoArquivo.FirstOrDefault();
                    if (noDesenho == null)
                    { fonte.Avisos.Add($"{System.IO.Path.GetFileName(desenho)}: nenhuma peça nomeada no desenho do modelo {modelo}."); continue; }
                    if (modelosNoArquivo.Count > 1)
                        fonte.Avisos.Add($"{System.IO.Path.GetFileName(desenho)}: o desenho tem peças de {modelosNoArquivo.Count} modelos ({string.Join(", ", modelosNoArquivo)}) - "
                                       + $"usado \"{noDesenho}\". Se faltar peça, use Nomear → Mais → \"Trocar o modelo das peças...\".");

                    modeloNoDesenho[modelo] = noDesenho;
                    descricoes.Add(string.Equals(noDesenho, modelo, StringComparison.OrdinalIgnoreCase) ? modelo : $"{modelo} (desenho: {noDesenho})");

                    // Piece types come from the cut items whose map belongs to this model; blank
                    // types are dropped.
                    var tipos = new HashSet<string>(agrupado.ItensDeCorte()
                                        .Where(i => origemDoMapa.TryGetValue(i.MapaDeOrigem ?? "", out var o)
                                                    && string.Equals((o.Modelo ?? "").Trim(), modelo, StringComparison.OrdinalIgnoreCase))
                                        .Select(i => i.TipoDePeca).Where(t => !string.IsNullOrWhiteSpace(t)), StringComparer.OrdinalIgnoreCase);
                    var pecasDoModelo = pecasDoArquivo.Where(p => string.Equals(p.Modelo ?? "", noDesenho, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Every piece of the chosen model is added to the source, but only the pieces
                    // of the linked types are extracted below.
                    fonte.Pecas.AddRange(pecasDoModelo);
                    var nomes = pecasDoModelo.Where(p => tipos.Contains(p.TipoPeca ?? "") && !string.IsNullOrEmpty(p.NomePeca))
                                             .Select(p => p.NomePeca).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (nomes.Count == 0)
                    { fonte.Avisos.Add($"{System.IO.Path.GetFileName(desenho)}: nenhuma peça dos tipos vinculados ({string.Join(", ", tipos)}) no modelo \"{noDesenho}\"."); continue; }

                    // Masters are keyed by the key the extraction returns; if a later drawing
                    // returns the same key, its master and drawing overwrite the earlier ones.
                    foreach (var p in corel.ExtrairPecasPorNome(nomes, 0.5, fonte.Avisos))
                    { fonte.Mestres[p.Key] = p.Value; fonte.DesenhoDaPeca[p.Key] = desenho; }
                }
            }
            finally { Reativar(documentos, ativoAntes); }

            fonte.Descricao = string.Join(" · ", descricoes);
            // Resolves item, then map origin, then trimmed model, then the model name used in the
            // drawing. It gives null when the map is unknown or the model was skipped above for
            // having no named pieces.
            fonte.ModeloDe = item =>
            {
                if (!origemDoMapa.TryGetValue(item?.MapaDeOrigem ?? "", out var origem)
                    || !modeloNoDesenho.TryGetValue((origem.Modelo ?? "").Trim(), out string noDesenho))
                    return null;
                return noDesenho;
            };
            fonte.AgrupamentoDe = item =>
            {
                // An unknown map gives Individual; a known map with group size 1 or less gives a
                // group of 1 that keeps its AgrupamentoInicio; otherwise, size 3 with start 10
                // becomes (3, 10).
                if (!origemDoMapa.TryGetValue(item?.MapaDeOrigem ?? "", out var origem) || origem.AgrupamentoTamanho <= 1)
                    return origemDoMapa.TryGetValue(item?.MapaDeOrigem ?? "", out var solo)
                        ? new AgrupamentoDeNumeracao(1, solo.AgrupamentoInicio)
                        : AgrupamentoDeNumeracao.Individual;
                return new AgrupamentoDeNumeracao(origem.AgrupamentoTamanho, origem.AgrupamentoInicio);
            };
            return fonte;
        }
    }
}
