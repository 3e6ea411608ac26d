using System;
using System.Collections.Generic;
using System.Linq;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    /// <summary>
    /// A Grade Personalizada é uma grade nova que o PCP monta por cima de um mapa base. Este serviço é o
    /// elo com o estoque de sobras: na montagem da tabela mostra quanto ainda tem guardado das facas do
    /// mapa base; ao puxar, leva essas sobras para a tabela; e ao gravar, reserva as sobras em cima do
    /// mapa novo.
    ///
    /// O que foi contado a mais do que a grade pede não entra no corte: fica como <c>Excedente</c> e o
    /// programa avisa.
    ///
    /// O motor (<see cref="GradePersonalizada"/>) é puro e manda no que serve e no que não serve; este
    /// serviço só orquestra as idas e vindas com o disco.
    /// </summary>
    public class GradePersonalizadaService
    {
        private readonly IMapasDeCorteService _mapas;
        private readonly EstoqueDeSobrasService _estoque;

        public GradePersonalizadaService(IMapasDeCorteService mapas, EstoqueDeSobrasService estoque)
        {
            _mapas = mapas ?? throw new ArgumentNullException(nameof(mapas));
            // The stock may be null; every stock-dependent member checks for that and either
            // returns empty or zero or throws.
            _estoque = estoque;
        }

        /// <summary>Cria o serviço a partir do objeto de pastas da Produção (pode faltar ele).</summary>
        public static GradePersonalizadaService Criar(IMapasDeCorteService mapas, PastasDaProducao producao)
            => new GradePersonalizadaService(mapas, producao == null ? null : new EstoqueDeSobrasService(producao));

        /// <summary>Tem como falar com o estoque de sobras?</summary>
        public bool TemEstoque => _estoque != null;

        /// <summary>Por que aquele mapa não serve de base - <c>null</c> se serve.</summary>
        public string MotivoParaNaoSerBase(MapaDeCorte mapa) => GradePersonalizada.MotivoParaNaoSerBase(mapa);

        /// <summary>Monta a tabela do resumo, conferindo a base antes: se não serve, sai
        /// <see cref="InvalidOperationException"/> com o motivo.</summary>
        public List<LinhaDaGradePersonalizada> MontarTabela(MapaDeCorte baseDoPcp, IEnumerable<int> numerosDoModelo)
        {
            var motivo = GradePersonalizada.MotivoParaNaoSerBase(baseDoPcp);
            if (motivo != null) throw new InvalidOperationException(motivo);
            return GradePersonalizada.MontarLinhas(baseDoPcp, numerosDoModelo);
        }

        /// <summary>Número sugerido para o mapa novo, a partir dos números dos mapas que já existem na
        /// Produção.</summary>
        public string NumeroSugerido(MapaDeCorte baseDoPcp)
        {
            var existentes = _mapas.ListarMapasDaProducao().Select(m => m.Numero);
            return GradePersonalizada.NumeroSugerido(baseDoPcp?.Mapa, existentes);
        }

        /// <summary>Quanto está guardado no estoque de sobras das facas do mapa base, somado por sobra.
        /// A chave é a da sobra; sem estoque acessível sai vazio.</summary>
        public Dictionary<string, int[]> DisponivelNoEstoque(MapaDeCorte baseDoPcp)
        {
            // Each value is a two-slot array, index 0 right and index 1 left, summed over every
            // leftover that shares the same leftover key.
            var saida = new Dictionary<string, int[]>(StringComparer.Ordinal);   // [direito, esquerdo]
            if (_estoque == null || baseDoPcp == null) return saida;

            // Only leftovers whose knife and code appear in the base map count; matching uses the
            // same key builder and ordinal comparison on both sides.
            var facas = new HashSet<string>(
                GradePersonalizada.FacasDaBase(baseDoPcp).Select(i => GradePersonalizada.Chave(i.Faca, i.Codigo)),
                StringComparer.Ordinal);
            // Leftovers with a total of zero or less are skipped, so no key appears with only
            // empty counts.
            foreach (var s in _estoque.Ler().Sobras.Where(s => s.Total > 0))
            {
                if (!facas.Contains(GradePersonalizada.Chave(s.Faca, s.Codigo))) continue;
                int[] acum;
                var chave = s.ChaveDaSobra();
                if (!saida.TryGetValue(chave, out acum)) saida[chave] = acum = new int[2];
                acum[0] += s.Direito;
                acum[1] += s.Esquerdo;
            }
            return saida;
        }

        /// <summary>Puxa as sobras guardadas para a tabela. Sem estoque acessível, sai
        /// <see cref="InvalidOperationException"/>.</summary>
        public int PuxarDoEstoque(MapaDeCorte baseDoPcp, List<LinhaDaGradePersonalizada> linhas)
        {
            if (_estoque == null) throw new InvalidOperationException("O estoque de sobras não está acessível (pasta da Produção).");
            return GradePersonalizada.PuxarDoEstoque(linhas, DisponivelNoEstoque(baseDoPcp));
        }

        /// <summary>Grava a grade personalizada em um mapa novo. As sobras que entraram na tabela são
        /// reservadas para o mapa; o que foi contado a mais fica listado em <c>Avisos</c>.</summary>
        public ResultadoDaGradePersonalizada Gravar(MapaDeCorte baseDoPcp, IEnumerable<LinhaDaGradePersonalizada> linhas,
            ModoDaGradePersonalizada modo, string numero, string motivo, string pastaDoProjeto, string quem)
        {
            var mapa = GradePersonalizada.Gerar(baseDoPcp, linhas, modo, numero, motivo, quem);
            // A fresh Guid is set before any reservation, since the reservation owner is derived
            // from the map and must not depend on its name or number.
            mapa.Guid = Guid.NewGuid().ToString();           // assim a reserva amarra no mapa, não no nome

            var resultado = new ResultadoDaGradePersonalizada { Mapa = mapa };
            var pedir = GradePersonalizada.SobrasParaReservar(mapa);
            if (pedir.Count > 0)
            {
                // Reaching here without stock means the table holds pieces pulled earlier that can
                // no longer be reserved, so saving is refused instead of cutting without them.
                if (_estoque == null) throw new InvalidOperationException(
                    "O estoque de sobras não está acessível - não dá para reservar as peças puxadas dele.");
                var dono = GradePersonalizada.DonoDaReserva(mapa);
                var pedidas = pedir.Sum(p => p.Direito + p.Esquerdo);
                resultado.Reservadas = _estoque.Alterar(e =>
                {
                    var allocado = e.ReservarParaMapa(dono, mapa.Mapa, pedir, quem);
                    // o estoque mudou entre o cálculo da tabela e agora - melhor não deixar metade
                    // reservada: desfaz e manda puxar de novo
                    if (allocado.Sum(f => f.Direito + f.Esquerdo) < pedidas) e.Devolver(dono, mapa.Mapa, quem, false);
                    return allocado;
                });
                // Checked again outside the change because the returned list still holds the short
                // allocation; the caller is told to pull from stock again and nothing is saved.
                if (resultado.Reservadas.Sum(f => f.Direito + f.Esquerdo) < pedidas)
                    throw new InvalidOperationException(
                        "O estoque de sobras mudou desde que as peças foram puxadas (alguém usou ou ajustou). "
                        + "Clique em \"Puxar do estoque\" de novo e confira a tabela.");
            }

            // The map is saved only after the reservation succeeded; if saving throws, the pieces
            // reserved above go back before the exception continues, so no reservation is left
            // tied to a map that never reached disk.
            try { resultado.Arquivo = _mapas.SalvarMapa(pastaDoProjeto, mapa, null, DateTime.MinValue, false); }
            catch
            {
                // o mapa não entrou em disco - não deixa reserva pendurada no nada
                if (pedir.Count > 0) DevolverSobras(mapa, quem);
                throw;
            }

            // Excess is computed from the lines stored on the saved map; it never blocks saving
            // and only becomes a warning.
            var resumo = GradePersonalizada.Resumir(baseDoPcp, mapa.GradePersonalizada.Linhas);
            if (resumo.Excedente > 0)
                resultado.Avisos.Add($"{resumo.Excedente} peça(s) contadas a mais do que a grade do PCP pede - não entram no corte; "
                    + "lance-as no estoque de sobras para não se perderem.");
            return resultado;
        }

        /// <summary>Se o mapa é uma grade personalizada, devolve as peças reservadas por ela e conta quantas
        /// voltaram. Mapa de outro tipo, sem Guid ou sem estoque acessível: não faz nada (0).</summary>
        public int DevolverSobras(MapaDeCorte mapaGp, string quem)
        {
            // A map without a Guid has no reservation owner, so nothing is returned to stock and
            // the count is 0.
            if (_estoque == null || !GradePersonalizada.Eh(mapaGp) || string.IsNullOrWhiteSpace(mapaGp.Guid)) return 0;
            var dono = GradePersonalizada.DonoDaReserva(mapaGp);
            return _estoque.Alterar(e => e.Devolver(dono, mapaGp.Mapa, quem, true));
        }

        /// <summary>As sobras reservadas por esta grade personalizada. Mapa de outro tipo, sem Guid ou sem
        /// estoque acessível: vazio.</summary>
        public List<SobraUsada> SobrasReservadas(MapaDeCorte mapaGp)
        {
            if (_estoque == null || !GradePersonalizada.Eh(mapaGp) || string.IsNullOrWhiteSpace(mapaGp.Guid))
                return new List<SobraUsada>();
            return _estoque.Ler().UsosDoMapa(GradePersonalizada.DonoDaReserva(mapaGp), mapaGp.Mapa);
        }
    }

    /// <summary>O que uma gravação da Grade Personalizada deu: o mapa novo, onde caiu, quais sobras viraram
    /// reserva amarrada nele e os avisos.</summary>
    public class ResultadoDaGradePersonalizada
    {
        public MapaDeCorte Mapa { get; set; }
        public string Arquivo { get; set; }
        public List<SobraUsada> Reservadas { get; set; } = new List<SobraUsada>();
        public List<string> Avisos { get; } = new List<string>();
    }
}
