using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Gera a cópia de um mapa no modo CONFERÊNCIA — um par por número, em
    /// material único. O mapa em conferência serve para o PCP confirmar o que
    /// montar antes do corte.
    /// </summary>
    public static class MapaDeConferencia
    {
        /// <summary>Sufixo do Mapa: "14214" → "14214-CONF".</summary>
        public const string Sufixo = "-CONF";

        /// <summary>
        /// Also used as a marker: Eh and ComObservacao search for this exact text, so changing it
        /// stops older copies from being recognised.
        /// </summary>
        public const string Observacao = "Mapa de conferência das montagens (1 par por número)";

        /// <summary>O material único da conferência: um só, com o código e o
        /// nome fixos.</summary>
        public const string CodigoDoMaterial = "CONF";
        /// <summary>
        /// EhDoMaterialUnico matches by CodigoDoMaterial only, not by this name.
        /// </summary>
        public const string NomeDoMaterial = "CONFERÊNCIA - MATERIAL ÚNICO";

        /// <summary>
        /// Monta a cópia em conferência: 1 par por número proposto, todos no
        /// material único. O Agrupamento da numeração e o Início do
        /// Agrupamento são copiados do mapa de base.
        /// </summary>
        public static MapaDeCorte Gerar(MapaDeCorte baseDoPcp,
                                        IEnumerable<int> numeros)
        {
            // Duplicate sizes are merged and sorted: {40, 38, 40} gives a grid of 38 and 40 at one
            // pair each.
            var propostos = (numeros ?? Enumerable.Empty<int>())
                            .Distinct().OrderBy(n => n).ToList();

            // A null base still yields a copy with Mapa null and only the marker note; Resultado,
            // Estrategia and scraps are not copied.
            var cnf = new MapaDeCorte
            {
                Conferencia = true,
                Mapa = NumeroDeConferencia(baseDoPcp?.Mapa),
                Talao = baseDoPcp?.Talao,
                Setor = baseDoPcp?.Setor,
                Produto = baseDoPcp?.Produto,
                Marca = baseDoPcp?.Marca,
                DataCorte = baseDoPcp?.DataCorte,
                Observacoes = ComObservacao(baseDoPcp?.Observacoes),
                AgrupamentoDaNumeracao = baseDoPcp?.AgrupamentoDaNumeracao,
                InicioDoAgrupamento = baseDoPcp?.InicioDoAgrupamento,
                Grade = propostos
                    .Select(n => new ItemDaGrade { Numeracao = n, Pares = 1 }).ToList(),
                Itens = (baseDoPcp?.Itens ?? new List<ItemDoMapa>())
                    .Where(i => i.EhDeCorte())
                    .Select(ParaMaterialUnico).ToList()
            };
            return cnf;
        }

        /// <summary>A cópia do item no material único da conferência: o código
        /// e o material originais ficam guardados, consumo zerado, unidade ML.</summary>
        public static ItemDoMapa ParaMaterialUnico(ItemDoMapa i)
        {
            return new ItemDoMapa
            {
                Codigo = CodigoDoMaterial,
                Material = NomeDoMaterial,
                CodigoOriginal = EhDoMaterialUnico(i) ? i.CodigoOriginal : i.Codigo,
                MaterialOriginal = EhDoMaterialUnico(i) ? i.MaterialOriginal : i.Material,
                Faca = i.Faca,
                PecasPorPar = i.PecasPorPar,
                TipoDePeca = i.TipoDePeca,
                ConsumoPcp = 0,
                Unidade = "ML",
                Corte = null
            };
        }

        /// <summary>
        /// Comparison ignores case and surrounding spaces.
        /// </summary>
        public static bool EhDoMaterialUnico(ItemDoMapa i)
        {
            return string.Equals((i?.Codigo ?? "").Trim(), CodigoDoMaterial,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uma conferência que ainda tem itens de corte fora do material único
        /// precisa ser unificada.
        /// </summary>
        public static bool PrecisaUnificar(MapaDeCorte mapa)
        {
            // Only maps recognised as conferences are ever unified.
            return Eh(mapa) && mapa.ItensDeCorte().Any(i => !EhDoMaterialUnico(i));
        }

        public static bool UnificarMaterial(MapaDeCorte mapa)
        {
            // Returns false without changing anything when there is nothing to unify.
            if (!PrecisaUnificar(mapa)) return false;
            // Items that are not cutting items are discarded here, not carried over.
            mapa.Itens = mapa.ItensDeCorte().Select(ParaMaterialUnico).ToList();
            // The saved matrix result refers to the old materials, so it is cleared.
            mapa.Resultado = null;
            return true;
        }

        /// <summary>Identifica a cópia pela marca, pelo número (sufixo) ou pela observação.</summary>
        public static bool Eh(MapaDeCorte mapa)
        {
            if (mapa == null) return false;
            // Any one sign is enough, so a normal map whose number ends in "-CONF" or whose note
            // holds the marker counts as a conference.
            return mapa.Conferencia
                || (mapa.Mapa ?? "").Trim().EndsWith(Sufixo, StringComparison.OrdinalIgnoreCase)
                || (mapa.Observacoes ?? "").Contains(Observacao);
        }

        /// <summary>
        /// Uma cópia por número: cada uma recebe o número de conferência do
        /// mapa de base seguido do número ("...-CONF-47"), para que cada cópia
        /// tenha identidade própria.
        /// </summary>
        public static List<MapaDeCorte> GerarUmPorNumero(MapaDeCorte baseDoPcp,
                                                          IEnumerable<int> numeros)
        {
            var saida = new List<MapaDeCorte>();
            foreach (var n in (numeros ?? Enumerable.Empty<int>()).Distinct().OrderBy(x => x))
            {
                var cnf = Gerar(baseDoPcp, new[] { n });
                // With no base number the prefix is "CONF", giving "CONF-47".
                var numeroComSufixo = NumeroDeConferencia(baseDoPcp?.Mapa) ?? Sufixo.TrimStart('-');
                cnf.Mapa = $"{numeroComSufixo}-{n}";
                // Inserts the size into the marker: "... (1 par por número) - número 47", keeping
                // any original note after it.
                cnf.Observacoes = ComObservacao(baseDoPcp?.Observacoes)
                    .Replace(Observacao, $"{Observacao} - número {n}");
                saida.Add(cnf);
            }
            return saida;
        }

        /// <summary>
        /// Número "de conferência" de um mapa: acrescenta o sufixo "-CONF"
        /// quando não tem. Número nulo/vazio vira null.
        /// </summary>
        public static string NumeroDeConferencia(string numero)
        {
            var n = (numero ?? "").Trim();
            if (n.Length == 0) return null;
            // Idempotent and case-insensitive: "14214" and "14214-conf" both stay in their
            // suffixed form.
            return n.EndsWith(Sufixo, StringComparison.OrdinalIgnoreCase)
                ? n : n + Sufixo;
        }

        /// <summary>Prefixa a observação com a marca da conferência, sem
        /// repetir se já estiver (ou se a observação não vier preenchida).</summary>
        public static string ComObservacao(string observacoes)
        {
            if (string.IsNullOrWhiteSpace(observacoes)) return Observacao;
            // A note that already has the marker is returned as it is, untrimmed.
            if (!observacoes.Contains(Observacao))
                return Observacao + " · " + observacoes.Trim();
            return observacoes;
        }

        /// <summary>
        /// Monta a faixa de números propostos para a conferência: os números
        /// da grade quando ela já vem cheia, senão o intervalo informado, senão
        /// a faixa padrão de 34 a 44.
        /// </summary>
        public static List<int> NumerosPropostos(MapaDeCorte baseDoPcp,
                                                  int? numeracaoInicial,
                                                  int? numeracaoFinal)
        {
            // Size 0 is treated as unset and ignored.
            var dagrade = (baseDoPcp?.Grade ?? new List<ItemDaGrade>())
                          .Where(g => g.Numeracao != 0)
                          .Select(g => g.Numeracao)
                          .Distinct().OrderBy(n => n).ToList();
            if (dagrade.Count > 0) return dagrade;

            // An inverted or partial range falls through to the default; 35 to 37 gives 35, 36,
            // 37.
            if (numeracaoInicial.HasValue && numeracaoFinal.HasValue
                && numeracaoFinal >= numeracaoInicial)
                return Enumerable.Range(numeracaoInicial.Value,
                                         numeracaoFinal.Value - numeracaoInicial.Value + 1).ToList();

            // Faixa padrão (34 a 44).
            return Enumerable.Range(34, 11).ToList();
        }
    }
}
