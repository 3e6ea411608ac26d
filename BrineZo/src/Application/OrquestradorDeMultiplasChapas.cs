using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using BrineZo.Domain;

namespace BrineZo.Application
{
    /// <summary>
    /// Encaixa as peças em quantas chapas forem precisas: enche uma chapa com o otimizador e
    /// segue com as que sobraram numa chapa nova, do mesmo tamanho, até acabar as peças, até uma
    /// chapa vazia não aceitar nenhuma das que restam, ou até o limite de chapas.
    /// </summary>
    public class OrquestradorDeMultiplasChapas : IOrquestradorDeMultiplasChapas
    {
        private readonly IOtimizadorDeNesting _otimizador;

        public OrquestradorDeMultiplasChapas(IOtimizadorDeNesting otimizador)
        {
            _otimizador = otimizador ?? throw new ArgumentNullException(nameof(otimizador));
        }

        public ResultadoNestingMultiplasChapas Encaixar(
            IReadOnlyList<PecaParaEncaixe> pecas,
            RetanguloChapa chapaBase,
            ConfiguracaoDeNesting config,
            IProgress<ProgressoNesting> progresso = null,
            CancellationToken cancelamento = default(CancellationToken),
            int limiteDeChapas = 200)
        {
            var resultado = new ResultadoNestingMultiplasChapas();
            List<PecaParaEncaixe> restantes = (pecas ?? new PecaParaEncaixe[0]).ToList();
            int numeroDaChapa = 0;

            while (restantes.Count > 0)
            {
                if (cancelamento.IsCancellationRequested)
                {
                    resultado.Cancelado = true;
                    resultado.NaoEncaixadas.AddRange(restantes);
                    break;
                }

                // Passou do limite: o que sobrou fica sem chapa.
                if (numeroDaChapa >= limiteDeChapas)
                {
                    resultado.NaoEncaixadas.AddRange(restantes);
                    break;
                }

                numeroDaChapa++;
                IProgress<ProgressoNesting> repasse = progresso == null ? null : new RepasseDaChapa(progresso, numeroDaChapa);
                ResultadoNesting daChapa = _otimizador.Encaixar(restantes, chapaBase, config, repasse, cancelamento);

                if (daChapa.Posicionadas.Count > 0)
                {
                    resultado.Chapas.Add(new ChapaComResultado(chapaBase, daChapa));
                }

                if (daChapa.Cancelado)
                {
                    resultado.Cancelado = true;
                    resultado.NaoEncaixadas.AddRange(daChapa.NaoEncaixadas);
                    break;
                }

                // A chapa começou vazia e não aceitou nenhuma: as que restam não cabem em chapa
                // nenhuma deste tamanho.
                if (daChapa.Posicionadas.Count == 0)
                {
                    resultado.NaoEncaixadas.AddRange(daChapa.NaoEncaixadas);
                    break;
                }

                restantes = daChapa.NaoEncaixadas.ToList();
            }

            return resultado;
        }

        /// <summary>
        /// Repassa o progresso do otimizador com o número da chapa em andamento.
        /// </summary>
        private sealed class RepasseDaChapa : IProgress<ProgressoNesting>
        {
            private readonly IProgress<ProgressoNesting> _destino;
            private readonly int _numeroDaChapa;

            public RepasseDaChapa(IProgress<ProgressoNesting> destino, int numeroDaChapa)
            {
                _destino = destino;
                _numeroDaChapa = numeroDaChapa;
            }

            public void Report(ProgressoNesting valor) => _destino.Report(valor.ComNumeroDaChapa(_numeroDaChapa));
        }
    }
}
