using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Uma placa de retalho de um material, com largura e comprimento próprios,
    /// que a busca pode usar no encaixe.
    /// </summary>
    public class PlacaDeRetalho
    {
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        /// <summary>Código do material (chave da correspondência).</summary>
        public string Codigo { get; set; }

        /// <summary>Largura da placa (mm).</summary>
        public double LarguraMm { get; set; }

        public double ComprimentoMm { get; set; }

        /// <summary>Quantas placas iguais foram separadas (vira várias cópias na busca).</summary>
        public int Quantidade { get; set; } = 1;

        public string Observacao { get; set; }

        /// <summary>Onde está guardada a placa — texto livre do usuário.</summary>
        public string Local { get; set; }

        /// <summary>Desmarcada: a placa fica salva mas a busca não usa.</summary>
        public bool Usar { get; set; } = true;

        /// <summary>
        /// Negative sides count as zero, so an invalid plate never gets a negative area.
        /// </summary>
        public double AreaMm2 => Math.Max(0, LarguraMm) * Math.Max(0, ComprimentoMm);

        public bool Valida => !string.IsNullOrWhiteSpace(Codigo) && LarguraMm > 0 && ComprimentoMm > 0 && Quantidade > 0;

        /// <summary>
        /// Rounded to whole mm. Descrever groups by this text, so plates 149.6 and 150.4 mm wide
        /// fall in the same group.
        /// </summary>
        public string Medidas => LarguraMm.ToString("0", PtBr) + " × " + ComprimentoMm.ToString("0", PtBr) + " mm";

        public PlacaDeRetalho Clonar() => new PlacaDeRetalho
        {
            Codigo = Codigo,
            LarguraMm = LarguraMm,
            ComprimentoMm = ComprimentoMm,
            Quantidade = Quantidade,
            Observacao = Observacao,
            Local = Local,
            Usar = Usar,
        };

        /// <summary>
        /// Placas válidas e marcadas pra usar, deste material, uma entrada por unidade,
        /// MAIORES primeiro (pela área, depois pela largura). Quantidade limitada a 500 por placa.
        /// </summary>
        public static List<PlacaDeRetalho> DoMaterial(IEnumerable<PlacaDeRetalho> retalhos, string codigo)
        {
            // Codigo is trimmed only after Valida has passed, so it is never null there. Each unit
            // repeats the same instance, not a clone, so changing one entry changes all its
            // copies.
            return (retalhos ?? Enumerable.Empty<PlacaDeRetalho>())
                .Where(r => r != null && r.Valida && r.Usar
                            && string.Equals((r.Codigo).Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                .SelectMany(r => Enumerable.Range(0, Math.Min(r.Quantidade, 500)).Select(_ => r))
                .OrderByDescending(r => r.AreaMm2).ThenByDescending(r => r.LarguraMm)
                .ToList();
        }

        /// <summary>"3 × 150 × 900 mm, 1 × 90 × 900 mm".</summary>
        public static string Descrever(IEnumerable<PlacaDeRetalho> placas, bool umaPorEntrada = false)
        {
            // With umaPorEntrada the entries are counted, which suits lists already expanded per
            // unit as DoMaterial returns them. Otherwise Quantidade is summed, with at least 1 per
            // entry. A plate with Quantidade 3 expanded to three entries reads "3 ×" when counted
            // but "9 ×" when summed.
            return string.Join(", ", (placas ?? Enumerable.Empty<PlacaDeRetalho>()).Where(p => p != null)
                .GroupBy(p => p.Medidas)
                .Select(g => (umaPorEntrada ? g.Count() : g.Sum(p => Math.Max(1, p.Quantidade)))
                             + " × " + g.Key));
        }

        public static string Resumo(IEnumerable<PlacaDeRetalho> retalhos)
        {
            var validos = (retalhos ?? Enumerable.Empty<PlacaDeRetalho>())
                .Where(r => r != null && r.Valida && r.Usar).ToList();
            return validos.Count == 0
                ? ""
                : string.Join(" · ", validos.GroupBy(r => r.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Key + ": " + Descrever(g)));
        }
    }

    /// <summary>
    /// Uma fatia de uma placa de retalho, com o nº do retalho (1-based) e a parte.
    /// </summary>
    public class ParteDeRetalho : PlacaDeRetalho
    {
        /// <summary>A placa de que veio o corte.</summary>
        public PlacaDeRetalho Original { get; set; }

        /// <summary>
        /// 1-based position in the input list. Skipped null or invalid plates still use up their
        /// number.
        /// </summary>
        public int Retalho { get; set; }
        public int Parte { get; set; } = 1;
        public int Partes { get; set; } = 1;
        /// <summary>Camadas usadas ao dividir o retalho.</summary>
        public int Camadas { get; set; } = 1;

        /// <summary>Sobra (mm) desta parte.</summary>
        public double SobraMm { get; set; }

        /// <summary>"parte 1 de 2", vazio quando o retalho não foi dividido.</summary>
        public string TextoDaParte => Partes <= 1 ? "" : string.Format("parte {0} de {1}", Parte, Partes);

        /// <summary>
        /// Parte cada retalho ao longo do comprimento. Enquanto o restante passa de
        /// camadas × <paramref name="limiteMm"/>, cada fatia tem o limite; senão o restante é
        /// dividido pelas camadas. Limite 0 = não limita. Fatia menor que
        /// <paramref name="minimoMm"/> encerra a divisão.
        /// </summary>
        public static List<ParteDeRetalho> Dividir(IList<PlacaDeRetalho> retalhos, int camadas, double limiteMm, double minimoMm = 0)
        {
            var partes = new List<ParteDeRetalho>();
            // At least 1 layer, so the division below never divides by zero.
            camadas = Math.Max(1, camadas);
            if (retalhos == null)
            {
                return partes;
            }

            for (var i = 0; i < retalhos.Count; i++)
            {
                var r = retalhos[i];
                if (r == null || !r.Valida)
                {
                    continue;
                }

                var tamanhos = new List<double>();
                var restante = r.ComprimentoMm;
                // The 0.5 mm tolerance stops float leftovers from becoming slivers. The 200-slice
                // guard caps the loop.
                for (var guarda = 0; guarda < 200 && restante > 0.5; guarda++)
                {
                    // Each slice is laid on every layer. Example with 1000 mm, 2 layers and a 300
                    // limit: 1000 > 600.5 gives 300, leaving 400. Then 400 / 2 gives 200, leaving
                    // 0, so the slices are 300 and 200.
                    var pedaco = limiteMm > 0 && restante > camadas * limiteMm + 0.5
                        ? limiteMm
                        : restante / camadas;
                    // A slice below the minimum ends this plate. Slices already made are kept and
                    // the rest of the length is left out.
                    if (pedaco < minimoMm)
                    {
                        break;
                    }

                    // Stored truncated to 0.1 mm so a slice never exceeds its share. The
                    // subtraction below uses the unrounded value.
                    tamanhos.Add(Math.Floor(pedaco * 10) / 10);
                    restante -= pedaco * camadas;
                }

                for (var n = 0; n < tamanhos.Count; n++)
                {
                    // Usar and SobraMm are not copied and keep their defaults.
                    partes.Add(new ParteDeRetalho
                    {
                        Codigo = r.Codigo,
                        LarguraMm = r.LarguraMm,
                        ComprimentoMm = tamanhos[n],
                        Quantidade = 1,
                        Observacao = r.Observacao,
                        Local = r.Local,
                        Original = r,
                        Retalho = i + 1,
                        Parte = n + 1,
                        Partes = tamanhos.Count,
                        Camadas = camadas,
                    });
                }
            }

            return partes;
        }
    }

    /// <summary>Um encaixe feito numa placa de retalho (uma rodada).</summary>
    public class EncaixeEmRetalho
    {
        public PlacaDeRetalho Placa { get; set; }
        /// <summary>Número da rodada (1-based).</summary>
        public int Numero { get; set; }
        public BrineZo.Domain.ResultadoEncaixeEmFaixa Encaixe { get; set; }
        /// <summary>Placa usada em dobra.</summary>
        public bool Dobra { get; set; }
        /// <summary>"P5" para placa em dobra, "R5" para as demais.</summary>
        public string Rotulo => (Dobra ? "P" : "R") + Numero.ToString(CultureInfo.InvariantCulture);
        /// <summary>A placa como parte de retalho, quando ela foi dividida.</summary>
        public ParteDeRetalho Parte => Placa as ParteDeRetalho;
        /// <summary>Camadas da parte (no mínimo 1).</summary>
        public int Camadas => Math.Max(1, Parte?.Camadas ?? 1);
        /// <summary>A placa de onde veio: a original da parte, ou a própria placa.</summary>
        public PlacaDeRetalho Original => Parte?.Original ?? Placa;
    }
}
