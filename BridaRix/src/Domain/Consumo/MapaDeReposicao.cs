using System;
using System.Collections.Generic;
using System.Linq;
using BridaRix.Domain.Projetos;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Monta o mapa de reposição, que é um <c>MapaDeCorte</c> como qualquer outro
    /// (<c>Reposicao=true</c>, <c>Itens[].Reposicao</c>).
    /// <para>
    /// Só MONTA o modelo: nada aqui grava em disco ou calcula consumo.
    /// Cada linha leva a faca, o material, o tipo de peça e os pares a repor por tamanho.
    /// </para>
    /// </summary>
    public static class MapaDeReposicao
    {
        /// <summary>Sufixo do número do mapa de reposição.</summary>
        public const string Sufixo = "-REP";

        /// <summary>Texto padrão de <see cref="MapaDeCorte.Observacoes"/> do mapa de reposição.</summary>
        public const string Observacao = "Mapa de reposição de peças";

        /// <summary>Mapa de reposição?</summary>
        public static bool Eh(MapaDeCorte mapa)
        {
            return mapa != null && mapa.Reposicao;
        }

        /// <summary>
        /// Monta o mapa de reposição a partir do mapa base.
        /// Cada <see cref="ItemDoMapa"/> novo copia do item original a faca, o material,
        /// os pares por faca e o tipo de peça, e recebe os pares a repor por numeração.
        /// <paramref name="pedidos"/>: pedidos sem item ou sem pares são ignorados.
        /// </summary>
        public static MapaDeCorte Gerar(MapaDeCorte baseDoMapa, IEnumerable<Pedido> pedidos, string numero, string motivo)
        {
            // A request passes when the sum of both sides is positive; a negative side is then
            // counted as zero in the per-size totals below.
            var pares = (pedidos ?? Enumerable.Empty<Pedido>())
                .Where(p => p?.Item != null && p.Direito + p.Esquerdo > 0)
                .ToList();

            // Uma linha por item do mapa original.
            var itens = new List<ItemDoMapa>();
            // Grouping uses the ItemDoMapa reference, which does not override Equals, so two
            // distinct objects for the same faca become two lines.
            foreach (var g in pares.GroupBy(p => p.Item))
            {
                var i = g.Key;
                // The line is reset to ML with zero PCP and Corte null, so EhDeCorte falls back to
                // CorteAutomatico and is true whenever Faca is not blank.
                itens.Add(new ItemDoMapa
                {
                    Codigo = i.Codigo,
                    Material = i.Material,
                    Faca = i.Faca,
                    PecasPorPar = i.PecasPorPar,
                    TipoDePeca = i.TipoDePeca,
                    // Mesmo material/código original do item base.
                    CodigoOriginal = i.CodigoOriginal,
                    MaterialOriginal = i.MaterialOriginal,
                    ConsumoPcp = 0,
                    Unidade = "ML",
                    Corte = null,                   // deduz pela faca/unidade na hora do corte
                    Reposicao = g.GroupBy(p => p.Numeracao).OrderBy(x => x.Key).Select(x => new QuantidadeDeReposicao
                    {
                        Numeracao = x.Key,
                        Direito = x.Sum(p => Math.Max(0, p.Direito)),
                        Esquerdo = x.Sum(p => Math.Max(0, p.Esquerdo)),
                    }).ToList(),
                });
            }

            // E.g. motivo "rasgo" and base "1234" give "Mapa de reposição de peças · rasgo · base:
            // mapa 1234".
            var observacao = string.IsNullOrWhiteSpace(motivo) ? Observacao : Observacao + " · " + motivo.Trim();
            if (!string.IsNullOrWhiteSpace(baseDoMapa?.Mapa))
            {
                observacao += " · base: mapa " + baseDoMapa.Mapa;
            }

            // A null base leaves the copied header fields null.
            return new MapaDeCorte
            {
                Reposicao = true,
                MapaBase = baseDoMapa?.Mapa,
                Mapa = numero,
                Talao = baseDoMapa?.Talao,
                Setor = baseDoMapa?.Setor,
                Produto = baseDoMapa?.Produto,
                Marca = baseDoMapa?.Marca,
                DataCorte = System.DateTime.Today.ToString("yyyy-MM-dd"),
                Observacoes = observacao,
                Modelo = baseDoMapa?.Modelo,

                // O agrupamento vem do mapa base; a Grade leva SÓ os tamanhos da reposição.
                AgrupamentoDaNumeracao = baseDoMapa?.AgrupamentoDaNumeracao,
                InicioDoAgrupamento = baseDoMapa?.InicioDoAgrupamento ?? AgrupamentoDeNumeracao.InicioDaGrade(baseDoMapa),
                Grade = pares.Select(p => p.Numeracao).Distinct().OrderBy(n => n)
                    .Select(n => new ItemDaGrade { Numeracao = n, Pares = 0 }).ToList(),

                Itens = itens,
            };
        }

        /// <summary>
        /// Número sugerido: o do mapa base, sem o sufixo anterior, com "-REP{n}" —
        /// o primeiro n cujo nome de arquivo ainda não existe.
        /// </summary>
        public static string NumeroSugerido(string numeroDoMapaBase, IEnumerable<string> existentes)
        {
            var raiz = (numeroDoMapaBase ?? "").Trim();
            // The match ignores case, so "1234-rep2" is cut back to "1234"; cut > 0 leaves a
            // number that starts with the suffix untouched.
            var cut = raiz.IndexOf(Sufixo, StringComparison.OrdinalIgnoreCase);
            if (cut > 0) { raiz = raiz.Substring(0, cut); }
            // An empty base number gives "REPOSICAO-REP1" and on.
            if (raiz.Length == 0) { raiz = "REPOSICAO"; }

            // Both the existing names and each suggestion go through NomeDoArquivo, so names that
            // map to the same file count as taken.
            var usados = new HashSet<string>(
                (existentes ?? Enumerable.Empty<string>()).Where(e => e != null).Select(MapaDeCorte.NomeDoArquivo),
                StringComparer.OrdinalIgnoreCase);

            // n always counts from 1, so a gap is reused: with -REP1 and -REP3 taken, -REP2 is
            // suggested.
            for (var n = 1; ; n++)
            {
                var sugestao = raiz + Sufixo + n;
                if (!usados.Contains(MapaDeCorte.NomeDoArquivo(sugestao))) { return sugestao; }
            }
        }

        /// <summary>
        /// Um pedido de reposição: pares direito/esquerdo de um tamanho.
        /// <see cref="Item"/> identifica a linha do mapa base (material/faca/tipo).
        /// </summary>
        public class Pedido
        {
            public ItemDoMapa Item { get; set; }
            public int Numeracao { get; set; }
            public int Direito { get; set; }
            public int Esquerdo { get; set; }
        }
    }
}
