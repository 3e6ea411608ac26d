/*
 * Computes the nesting of a cutting map while handling materials whose available rolls are fewer
 * than the layers requested. If none are short, the whole order goes through CalcularInterno
 * unchanged. Otherwise the materials with enough rolls are computed together in one call. Each
 * short material is computed twice, as a folded spread and as one layer per roll, and
 * EscolherEnfesto picks one of the two. The partial results are then merged per code, and a
 * cancellation seen at any stage stops the remaining materials and sets Cancelado on the final
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    /// <summary>Executa o encaixe dos itens do mapa (progresso e cancelamento).</summary>
    public partial class EncaixeDoMapaService
    {
        public const double ToleranciaSimplificacaoMm = 0.5;
        public const double SobraMinimaDoRetalhoMm = 100.0;
        private const int MaximoSemMelhoraNaBusca = 100;
        private const int PecasDeUmEncaixePequeno = 50;

        public ResultadoDoEncaixeDoMapa Calcular(Pedido pedido, IProgress<string> progresso, CancellationToken cancelamento)
        {
            // When PorMaterial is false the short-roll check is skipped, so the list is empty and
            // the order takes the normal path.
            List<FaltaDeRolos> faltantes = pedido.PorMaterial ? MateriaisComRolosAMenos(pedido) : new List<FaltaDeRolos>();
            if (faltantes.Count == 0) return CalcularInterno(pedido, progresso, cancelamento);    // tudo cobre pelo caminho normal

            Stopwatch relogio = Stopwatch.StartNew();
            // Codes are deduplicated case-insensitively, and a null code counts as "". The order
            // in which codes first appear here is the order used when merging in step 3.
            List<string> codigos = pedido.Mapa.ItensDeCorte()
                .Where(EntraNoEncaixe)
                .Where(i => pedido.Codigos == null || pedido.Codigos.Contains(i.Codigo ?? ""))
                .Select(i => i.Codigo ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            HashSet<string> comFalta = new HashSet<string>(faltantes.Select(f => f.Codigo), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ResultadoDoEncaixeDoMapa> pedidosPorCodigo = new Dictionary<string, ResultadoDoEncaixeDoMapa>(StringComparer.OrdinalIgnoreCase);
            List<string> avisos = new List<string>();
            bool cancelado = false;

            // 1) O que tem rolos suficientes mantém o enfesto normal
            List<string> ok = codigos.Where(c => !comFalta.Contains(c)).ToList();
            if (ok.Count > 0)
            {
                // All covered codes share this single result object, so step 3 must filter its
                // materials, knives and leftovers back down to each code.
                ResultadoDoEncaixeDoMapa cobertos = CalcularInterno(pedido.Variante(ok), progresso, cancelamento);
                foreach (string codigo in ok) pedidosPorCodigo[codigo] = cobertos;
                avisos.AddRange(cobertos.Avisos);
                // A cancellation here makes the first check in the loop below break out before any
                // short material is computed.
                cancelado = cobertos.Cancelado;
            }

            // 2) O que faltou rolo: calcula o enfesto em dobra e o de uma camada por rolo e escolhe o melhor
            Action<ResultadoDoMaterial> avisarTambem = pedido.AoConcluirMaterial;
            foreach (FaltaDeRolos falta in faltantes)
            {
                // Short materials skipped here get no entry in pedidosPorCodigo, so step 3 leaves
                // them out of the result.
                if (cancelado || cancelamento.IsCancellationRequested) { cancelado = true; break; }
                progresso?.Report($"Material {falta.Codigo}: {falta.Rolos} rolo(s) para {falta.Camadas} camadas - calculando o enfesto em dobra...");

                Pedido pedidoDobra = pedido.Variante(new[] { falta.Codigo });
                pedidoDobra.EnfestoEmDobra.Add(falta.Codigo);
                pedidoDobra.AoConcluirMaterial = null;
                ResultadoDoEncaixeDoMapa dobra = CalcularInterno(pedidoDobra, progresso, cancelamento);

                ResultadoDoEncaixeDoMapa alternativa = null;
                // If the folded run was cancelled, alternativa stays null and EscolherEnfesto
                // falls back to the folded result.
                if (!dobra.Cancelado && !cancelamento.IsCancellationRequested)
                {
                    progresso?.Report($"Material {falta.Codigo}: calculando o enfesto de {falta.Rolos} camada(s) (um por rolo)...");
                    Pedido pedidoCamadas = pedido.Variante(new[] { falta.Codigo });
                    // This forces the layer count to the number of rolls. For example, 3 rolls for
                    // 8 layers gives a 3-layer spread.
                    pedidoCamadas.CamadasForcadas[falta.Codigo] = falta.Rolos;
                    pedidoCamadas.AoConcluirMaterial = null;
                    alternativa = CalcularInterno(pedidoCamadas, progresso, cancelamento);
                }

                ResultadoDoEncaixeDoMapa escolhido = EscolherEnfesto(dobra, alternativa, falta, out string explicacao);
                ResultadoDoMaterial mat = escolhido.Materiais.FirstOrDefault();
                if (mat != null)
                {
                    mat.RolosDisponiveis = falta.Rolos;
                    mat.Mensagem = explicacao + " " + mat.Mensagem;
                    Avisar(new Pedido { AoConcluirMaterial = avisarTambem }, mat);
                }
                avisos.Add(explicacao);
                avisos.AddRange(escolhido.Avisos);
                pedidosPorCodigo[falta.Codigo] = escolhido;
                if (escolhido.Cancelado) cancelado = true;
            }

            // 3) Junta tudo na ordem dos códigos
            ResultadoDoEncaixeDoMapa final = new ResultadoDoEncaixeDoMapa { Cancelado = cancelado };
            foreach (string codigo in codigos)
            {
                // Codes with no entry, such as those skipped after a cancellation, are passed
                // over.
                if (!pedidosPorCodigo.TryGetValue(codigo, out ResultadoDoEncaixeDoMapa parte)) continue;
                final.Materiais.AddRange(parte.Materiais.Where(m => string.Equals(m.Codigo, codigo, StringComparison.OrdinalIgnoreCase)));
                final.Facas.AddRange(parte.Facas.Where(f => string.Equals(f.Item?.Codigo ?? "", codigo, StringComparison.OrdinalIgnoreCase)));
                // Leftover codes are trimmed on both sides before the comparison, unlike material
                // and knife codes.
                final.SobrasUsadas.AddRange(parte.SobrasUsadas.Where(x => string.Equals((x.Codigo ?? "").Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase)));
            }
            // Exact duplicate warnings are dropped, and the first occurrence keeps its place.
            final.Avisos.AddRange(avisos.Distinct());
            final.Segundos = relogio.Elapsed.TotalSeconds;
            return final;
        }

        /// <summary>Materiais que não têm rolos suficientes para as camadas pedidas e não têm retalhos.</summary>
        private static List<FaltaDeRolos> MateriaisComRolosAMenos(Pedido pedido)
        {
            List<FaltaDeRolos> faltantes = new List<FaltaDeRolos>();
            // Without a material lookup, or when the order is a Conferencia, no material is
            // reported short.
            if (pedido.MaterialDe == null || pedido.Conferencia) return faltantes;
            foreach (IGrouping<string, ItemDoMapa> grupo in pedido.Mapa.ItensDeCorte()
                .Where(EntraNoEncaixe)
                .Where(i => pedido.Codigos == null || pedido.Codigos.Contains(i.Codigo ?? ""))
                .GroupBy(i => i.Codigo ?? "", StringComparer.OrdinalIgnoreCase))
            {
                // The first item of each group decides the material for the whole code.
                MaterialDeCorte material = pedido.MaterialDe(grupo.First());
                if (material == null || !material.RolosDisponiveis.HasValue) continue;
                // Both values are clamped to at least 1. For example, 0 rolls against 4 layers
                // reads as 1 roll, so the material is short with Rolos = 1.
                int camadas = Math.Max(1, material.Camadas);
                int rolos = Math.Max(1, material.RolosDisponiveis.Value);
                if (rolos >= camadas) continue;
                // A material that has any leftover plate in the map is not treated as short.
                if (PlacaDeRetalho.DoMaterial(pedido.Mapa?.Retalhos, grupo.Key).Count > 0) continue;
                faltantes.Add(new FaltaDeRolos { Codigo = grupo.Key, Camadas = camadas, Rolos = rolos });
            }
            return faltantes;
        }

        /// <summary>Compara o enfesto em dobra com o de camadas por rolo e escolhe o melhor: o que ficou completo;
        /// se os dois ficaram, o de menor metragem (em empate, o em dobra).</summary>
        private static ResultadoDoEncaixeDoMapa EscolherEnfesto(ResultadoDoEncaixeDoMapa emDobra,
            ResultadoDoEncaixeDoMapa comRolos, FaltaDeRolos falta, out string texto)
        {
            ResultadoDoMaterial m1 = emDobra?.Materiais.FirstOrDefault();
            ResultadoDoMaterial m2 = comRolos?.Materiais.FirstOrDefault();
            // A trial counts as valid only if it has a material with a computed length, is not
            // Incompleto, and its run was not cancelled.
            bool res1 = m1 != null && m1.MlCalculado.HasValue && m1.Situacao != SituacaoDoEncaixe.Incompleto && emDobra.Cancelado == false;
            bool res2 = m2 != null && m2.MlCalculado.HasValue && m2.Situacao != SituacaoDoEncaixe.Incompleto && comRolos.Cancelado == false;
            // If exactly one trial is valid, that one wins. If either trial lacks a length, the
            // folded spread wins unless it is the one without a length. Otherwise the folded
            // spread wins when its length is within 5e-5 of the other's, for example 12.30000
            // against 12.30004.
            bool escolheDobra =
                res1 != res2 ? res1 :
                (m1 == null || !m1.MlCalculado.HasValue || m2 == null || !m2.MlCalculado.HasValue) ? (m2 == null || !m2.MlCalculado.HasValue) :
                m1.MlCalculado.Value <= m2.MlCalculado.Value + 5e-5;

            // Counts the folded plates plus one if the main nesting placed any piece. Two folded
            // plates plus the main nesting give "3 placas".
            int placas1 = (m1?.PlacasEmDobra?.Count ?? 0) + ((m1?.Encaixe?.Resultado.Posicionadas.Count ?? 0) > 0 ? 1 : 0);
            string d1 = $"em dobra ({falta.Camadas} camadas" + (placas1 > 1 ? $", {placas1} placas" : "") + ") " + Resumo(m1);
            string d2 = $"{falta.Rolos} camada(s) {Resumo(m2)}";
            texto = $"Material {falta.Codigo}: {falta.Rolos} rolo(s) para {falta.Camadas} camadas - enfesto " +
                    (escolheDobra ? "EM DOBRA escolhido (" + d1 + "; com " + d2 + ")." : $"de {falta.Rolos} CAMADA(S) escolhido ({d2}; {d1}).");
            // The roll-based result is returned only when it was chosen and exists; otherwise the
            // folded result is returned.
            return escolheDobra || comRolos == null ? emDobra : comRolos;
        }
    }
}
